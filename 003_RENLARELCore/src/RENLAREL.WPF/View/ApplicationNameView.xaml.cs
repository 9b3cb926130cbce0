/*
 * Code-behind for a user control whose default focus target is its Next button.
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
    /// Interaction logic for ApplicationNameView.xaml
    /// </summary>
    public partial class ApplicationNameView : UserControl, IFocus
    {
        public ApplicationNameView()
        {
            InitializeComponent();
        }

        public void SetDefaultFocus()
        {
            // Queued at ApplicationIdle priority, so focusing happens only after pending
            // higher-priority dispatcher work, such as layout, has run.
            NextBtn.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() =>
            {

                var focused = NextBtn.Focus();
                Keyboard.Focus(NextBtn);
            }));
        }
    }
}
