/*
 * Sets the initial focus on the username text box when asked through IFocus.
 */
using RENLAREL.WPF.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace RENLAREL.WPF.View
{
    /// <summary>
    /// Interaction logic for DomainAccountSearch.xaml
    /// </summary>
    public partial class DomainAccountSearch : UserControl, IFocus
    {
        public DomainAccountSearch()
        {
            InitializeComponent();
        }

        public void SetDefaultFocus()
        {
            // Queued at ApplicationIdle so the focus request runs after pending dispatcher work
            // such as layout, once the text box can accept focus.
            UsernameTextBox.Dispatcher.BeginInvoke(() =>
            {
                bool isFocused = UsernameTextBox.Focus();
                Keyboard.Focus(UsernameTextBox);
            }, DispatcherPriority.ApplicationIdle);
        }
    }
}
