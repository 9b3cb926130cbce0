/*
 * Puts the initial focus on the Next button, deferred to ApplicationIdle so the request runs after
 * pending dispatcher work such as layout, when the button can take focus.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace RENLAREL.WPF.View
{
    /// <summary>
    /// View Logic for the License Key View.
    /// </summary>
    public partial class LicenseKeyView : UserControl, IFocus
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public LicenseKeyView()
        {
            InitializeComponent();
        }

        public void SetDefaultFocus()
        {
            NextBtn.Dispatcher.BeginInvoke(() =>
            {
                bool isFocused = NextBtn.Focus();
                Keyboard.Focus(NextBtn);
            }, DispatcherPriority.ApplicationIdle);
        }
    }
}
