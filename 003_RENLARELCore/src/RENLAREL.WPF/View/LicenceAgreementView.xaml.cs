/*
 * Sets the initial focus on the agree check box and, on Dispose, disposes its data context if that
 * supports IDisposable, then detaches it.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace RENLAREL.WPF.View
{
    /// <summary>
    /// View Logic for the Licence Agreement
    /// </summary>
    public partial class LicenceAgreementView : UserControl, IFocus, System.IDisposable
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public LicenceAgreementView()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
            if(DataContext is System.IDisposable disposable)
                disposable.Dispose();
            // The data context is cleared even when it is not disposable, so the view drops its
            // link to the view model in every case.
            DataContext = null;
        }

        public void SetDefaultFocus()
        {
            AgreeCheckBox.Dispatcher.BeginInvoke(() =>
            {
                AgreeCheckBox.Focus();
                Keyboard.Focus(AgreeCheckBox);
            }, DispatcherPriority.ApplicationIdle);
        }
    }
}
