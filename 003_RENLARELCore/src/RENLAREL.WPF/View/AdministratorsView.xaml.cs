/*
 * Code-behind for a user control that puts focus on its filter box on request and disposes its
 * view model when the control is disposed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RENLAREL.WPF.ViewModel;

namespace RENLAREL.WPF.View
{
    /// <summary>
    /// Interaction logic for AdministratorsView.xaml
    /// </summary>
    public partial class AdministratorsView : UserControl, IFocus, IDisposable
    {
        public AdministratorsView()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
            // The view model is disposed only when it implements IDisposable.
            if (DataContext is IDisposable viewModel)
                viewModel.Dispose();

            DataContext = null;
        }

        public void SetDefaultFocus()
        {
            // Deferred to ApplicationIdle priority, so focusing runs after pending layout and
            // loading work; both logical focus and keyboard focus are set.
            FilterTextBox.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() =>
            {
                var focused = FilterTextBox.Focus();
                Keyboard.Focus(FilterTextBox);
            }));
        }
    }
}
