using System.Collections.Generic;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using RENLAREL.Core;
using RENLAREL.Core.Data;
using RENLAREL.WPF.UI;

namespace RENLAREL.WPF.ViewModel
{
    /// <summary>
    /// The installer shell as the wizard pages see it.
    /// </summary>
    public interface IApplication : IClose
    {
        /// <summary>
        /// Gets or sets the title of the current page.
        /// </summary>
        string Title { get; set; }

        /// <summary>
        /// Gets or sets the subtitle of the current page.
        /// </summary>
        string Subtitle { get; set; }

        /// <summary>
        /// Gets or sets the page shown.
        /// </summary>
        ContentControl Content { get; set; }

        /// <summary>
        /// Gets the dialog shown above the page.
        /// </summary>
        Dialog Dialog { get; }

        /// <summary>
        /// Gets the values the wizard collects for the setup package.
        /// </summary>
        IMsiProperty MsiProperty { get; }

        /// <summary>
        /// Gets the language resources.
        /// </summary>
        II18n Language { get; }

        /// <summary>
        /// Gets the dispatcher of the user interface thread.
        /// </summary>
        Dispatcher Dispatcher { get; }

        /// <summary>
        /// Gets the command that cancels the installation.
        /// </summary>
        ICommand CancelCmd { get; }

        /// <summary>
        /// Gets the logger.
        /// </summary>
        ILogger Logger { get; }

        /// <summary>
        /// Gets the busy overlay.
        /// </summary>
        IBusyViewModel BusyViewModel { get; }

        /// <summary>
        /// Gets the assembly holding the files to install (RENLAREL.Setup.Files.*).
        /// </summary>
        Assembly MainAssembly { get; }

        /// <summary>
        /// Gets the options given on the command line (name=value).
        /// </summary>
        Dictionary<string, string> Options { get; }
    }
}
