/*
 * Puts the initial focus on the Next button when asked through IFocus.
 */
using RENLAREL.WPF.ViewModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace RENLAREL.WPF.View
{
    /// <summary>
    /// View to enter the server URL
    /// </summary>
    public partial class UrlView : UserControl, IFocus
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public UrlView()
        {
            InitializeComponent();
        }

        public void SetDefaultFocus()
        {
            // Queued at ApplicationIdle so focusing runs after pending dispatcher work such as
            // layout, when the button can accept focus.
            NextBtn.Dispatcher.BeginInvoke(() =>
            {
                bool isFocused = NextBtn.Focus();
                Keyboard.Focus(NextBtn);
            }, DispatcherPriority.ApplicationIdle);
        }
    }
}
