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
    /// View to enter the install path.
    /// </summary>
    public partial class InstallPathView : UserControl, IFocus
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public InstallPathView()
        {
            InitializeComponent();
        }

        public void SetDefaultFocus()
        {
            // SystemIdle is a lower priority than the ApplicationIdle used by the other views, so
            // this focus call waits until the system is idle too, after other queued dispatcher
            // work.
            NextBtn.Dispatcher.BeginInvoke(() =>
            {
                bool isFocused = NextBtn.Focus();
                Keyboard.Focus(NextBtn);
            }, DispatcherPriority.SystemIdle);
        }
    }
}
