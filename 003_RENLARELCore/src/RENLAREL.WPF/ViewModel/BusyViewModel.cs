/*
 * Holds the state of the shared busy indicator: whether work is in progress, a message, and an
 * optional cancel command with its visibility. Other view models set IsBusy before background work
 * and clear it once the result is back on the UI thread. Every setter raises change notification,
 * so bindings follow each update. Only the cancel label is loaded from the language resources.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RENLAREL.Core;
using RENLAREL.Core.Extensions;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace RENLAREL.WPF.ViewModel
{
    public class BusyViewModel : ViewModelBase, IBusyViewModel
    {
        #region Private Members

        private Resource r = null;
        private bool isBusy = false;
        private string message = string.Empty;
        private Visibility isCancelCmdVisible;
        private ICommand cancelCmd = null;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="BusyViewModel"/> class.
        /// </summary>
        public BusyViewModel()
        {
            // Without arguments, texts come from an I18n built for the current thread's UI
            // culture, with logging discarded.
            Initialize(new I18n(Thread.CurrentThread.CurrentUICulture, NullLogger.Instance), NullLogger.Instance);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BusyViewModel"/> class.
        /// </summary>
        /// <param name="i18n">The language resources.</param>
        public BusyViewModel(II18n i18n, ILogger logger)
        {
            Initialize(i18n, logger);
        }

        #endregion

        /// <summary>
        /// Gets or sets a value indicating whether this instance is busy.
        /// </summary>
        /// <value><c>true</c> if this instance is busy; otherwise, <c>false</c>.</value>
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message
        {
            get { return message; }
            set
            {
                message = value;
                OnPropertyChanged(nameof(Message));
            }
        }

        /// <summary>
        /// Not set in this class, so it starts as Visible, the default value of the Visibility
        /// enumeration.
        /// </summary>
        public Visibility IsCancelCmdVisibe
        {
            get => isCancelCmdVisible;
            set
            {
                isCancelCmdVisible = value;
                OnPropertyChanged(nameof(IsCancelCmdVisibe));
            }
        }

        #region Commands

        /// <summary>
        /// Supplied from outside and only stored here; null means no cancel action is attached.
        /// </summary>
        public ICommand CancelCmd
        {
            get => cancelCmd;
            set
            {
                cancelCmd = value;
                OnPropertyChanged(nameof(CancelCmd));
            }
        }
        #endregion
        public Resource R
        {
            get { return r; }
            set
            {
                r = value;
                OnPropertyChanged(nameof(R));
            }
        }

        public override void Dispose()
        {
            // Clearing through the property raises change notification, so a bound cancel button
            // lets go of the command.
            CancelCmd = null;

            base.Dispose();
        }

        #region Private Methods

        private void Initialize(II18n i18n, ILogger logger)
        {
            R = i18n.GetDeserializeJson<Resource>(nameof(BusyViewModel), logger);
        }
        #endregion
        #region Data Binding

        /// <summary>
        /// Label text for the cancel button, loaded under this class's name.
        /// </summary>
        public class Resource
        {
            public string CancelLabel { get; set; }
        }

        #endregion
    }
}
