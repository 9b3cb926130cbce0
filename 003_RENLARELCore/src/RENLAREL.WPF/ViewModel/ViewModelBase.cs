/*
 * Base for view models: raises PropertyChanged for bindings and offers an empty virtual Dispose
 * for subclasses that release references.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RENLAREL.WPF.ViewModel
{
    public class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        #region INotifyPropertyChanged Event

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Without an argument, the calling member's name is used.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        #region Methods

        public virtual void Dispose()
        {
        }

        #endregion
    }
}
