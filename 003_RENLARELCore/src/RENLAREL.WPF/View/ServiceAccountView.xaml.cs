/*
 * Chooses the initial focus from whichever account form is showing. On Dispose it detaches its
 * data context without disposing it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace RENLAREL.WPF.View
{
    /// <summary>
    /// Interaction logic for ServiceAccountView.xaml
    /// </summary>
    public partial class ServiceAccountView : UserControl, IFocus, System.IDisposable
    {
        public ServiceAccountView()
        {
            InitializeComponent();
        }

        public void SetDefaultFocus()
        {
            NextBtn.Dispatcher.BeginInvoke(() =>
            {
                // The password box gets focus only when the local user panel is Visible. Hidden or
                // Collapsed sends focus to the domain username box, and this check runs at
                // ApplicationIdle, after pending layout.
                if (LocalUserView.Visibility == Visibility.Visible)
                {
                    LocalUserPasswordBox.Focus();
                    Keyboard.Focus(LocalUserPasswordBox);
                }
                else
                {
                    DomainUsernameTextBox.Focus();
                    Keyboard.Focus(DomainUsernameTextBox);
                }
            }, DispatcherPriority.ApplicationIdle);
        }

        public void Dispose()
        {
            DataContext = null;
        }
    }
}
