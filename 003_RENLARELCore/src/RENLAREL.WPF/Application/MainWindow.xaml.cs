using System.Windows;

namespace RENLAREL.WPF.Application
{
    /// <summary>
    /// The installer window: title, the current page, the dialog and the busy overlay of the <see cref="App"/>.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
