using RENLAREL.WPF.ViewModel;

namespace RENLAREL.WPF.View
{
    /// <summary>
    /// View Logic to install the project.
    /// </summary>
    public partial class InstallView : System.Windows.Controls.UserControl, IFocus
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public InstallView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Moves no focus, so focus stays wherever it was when this view appeared.
        /// </summary>
        public void SetDefaultFocus()
        {
        }
    }
}
