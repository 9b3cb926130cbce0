/*
 * Turns mouse presses on two elements into click-like actions on the item's view model. A left
 * press arms a flag, leaving the element disarms it, and a release while still armed adds the item
 * as an administrator or removes it. The add and remove actions each keep their own flag.
 */
using RENLAREL.WPF.ViewModel.Administrators;
using System.Windows.Controls;
using System.Windows.Input;

namespace RENLAREL.WPF.View.Administrators
{
    /// <summary>
    /// Interaction logic for ItemView.xaml
    /// </summary>
    public partial class ItemView : UserControl
    {
        public ItemView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Set only by a left press on the add element, so a release without a matching press there
        /// does nothing.
        /// </summary>
        private bool addStarted = false;
        private void Add_MouseLeave(object sender, MouseEventArgs e)
        {
            addStarted = false;
        }

        private void Add_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            addStarted = true;
        }

        private void Add_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // When DataContext is not an ItemViewModel nothing is called, but the flag is still
            // cleared.
            if (addStarted && DataContext is ItemViewModel vm)
                vm.SelectAsAdministrator();

            addStarted = false;
        }

        private bool removeStarted = false;
        private void Remove_MouseLeave(object sender, MouseEventArgs e)
        {
            removeStarted = false;
        }

        private void Remove_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            removeStarted = true;
        }

        private void Remove_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (removeStarted && DataContext is ItemViewModel vm)
                vm.RemoveFromAdministrators();

            removeStarted = false;
        }
    }
}
