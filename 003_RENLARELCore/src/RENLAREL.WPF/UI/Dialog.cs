using System;
using System.ComponentModel;
using System.Windows.Controls;

namespace RENLAREL.WPF.UI
{
    /// <summary>
    /// A dialog shown above the current wizard page; the page is disabled until the dialog is closed.
    /// </summary>
    public class Dialog : INotifyPropertyChanged
    {
        private UserControl content = null;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets the view shown in the dialog.
        /// </summary>
        public UserControl Content
        {
            get { return content; }
            private set
            {
                content = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Content)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOpen)));
            }
        }

        /// <summary>
        /// Gets a value indicating whether the dialog is shown.
        /// </summary>
        public bool IsOpen
        {
            get { return content != null; }
        }

        /// <summary>
        /// Shows the view in the dialog.
        /// </summary>
        /// <param name="view">The view; its DataContext is disposed on <see cref="Close"/>.</param>
        public void ShowDialog(UserControl view)
        {
            Close();
            Content = view;
        }

        /// <summary>
        /// Closes the dialog and disposes the view model of its view.
        /// </summary>
        public void Close()
        {
            if (content == null)
                return;

            UserControl view = content;
            object viewModel = view.DataContext;
            Content = null;
            view.DataContext = null;
            (viewModel as IDisposable)?.Dispose();
        }
    }
}
