using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RENLAREL.Core.Extensions;
using RENLAREL.Core.Utils;
using RENLAREL.WPF.Commands;
using RENLAREL.WPF.View;
using RENLAREL.WPF.ViewModel.Validation;

namespace RENLAREL.WPF.ViewModel {

    /// <summary>
    /// Provide methods to configure settings data folder and installation target folder.
    /// </summary>
    public class InstallPathViewModel : ValidationViewModelBase {

        private Resource r;
        private string requiredSpace;
        private string foundSettingsDataInfo;
        private bool agreedToDeletePreviousFolder;
        private Visibility agreementVisible;
        private IApplication application;
        private ILogger logger;

        private ICommand browseInstallPathCmd;
        private ICommand browseProgramDataPathCmd;

        public InstallPathViewModel() {
            Initialize(new DummyApplication(), NullLogger.Instance);
        }

        public InstallPathViewModel(IApplication application, ILogger logger) {
            Initialize(application, logger);
        }


        #region Binding Properties

        /// <summary>
        /// Gets or sets the installation target path.
        /// </summary>
        public string InstallPath {
            get { return application.MsiProperty.InstallPath; }
            set {
                application.MsiProperty.InstallPath = value;
                OnPropertyChanged(nameof(InstallPath));
            }
        }

        /// <summary>
        /// Gets or sets the target program data path.
        /// </summary>
        public string ProgramDataPath {
            get { return application.MsiProperty.ProgramDataPath; }
            set {
                application.MsiProperty.ProgramDataPath = value;
                OnPropertyChanged(nameof(ProgramDataPath));
                CheckInstallPath();
            }
        }

        /// <summary>
        /// Gets command to browse and select installation target path for output files.
        /// </summary>
        public ICommand BrowseInstallPathCmd {
            get {
                if (browseInstallPathCmd == null)
                    browseInstallPathCmd = new RelayCommand((o) => {
                        var dialog = new CommonOpenFileDialog() {
                            InitialDirectory = InstallPath,
                            IsFolderPicker = true
                        };
                        if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                            InstallPath = dialog.FileName;
                    });
                return browseInstallPathCmd;
            }
        }

        /// <summary>
        /// Gets command to browse and select program data folder for usage and configuration files.
        /// </summary>
        public ICommand BrowseProgramDataPathCmd {
            get {
                if (browseProgramDataPathCmd == null)
                    browseProgramDataPathCmd = new RelayCommand((o) => {
                        var dialog = new CommonOpenFileDialog() {
                            InitialDirectory = ProgramDataPath,
                            IsFolderPicker = true
                        };
                        if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                            ProgramDataPath = dialog.FileName;
                    });
                return browseProgramDataPathCmd;
            }
        }

        /// <summary>
        /// Gets the label displaying the required space.
        /// </summary>
        public string RequiredSpaceLabel {
            get { return string.Format(R.RequiredSpaceLabel, requiredSpace); }
        }

        /// <summary>
        /// Gets or sets the info text displayed when found settings data folder.
        /// </summary>
        public string FoundSettingsDataInfo {
            get { return foundSettingsDataInfo; }
            set {
                foundSettingsDataInfo = value;
                OnPropertyChanged(nameof(FoundSettingsDataInfo));
            }
        }

        /// <summary>
        /// Gets or sets the flag indicating whether to allow to delete previous settings data folder.
        /// </summary>
        public bool AgreedToDeletePreviousFolder {
            get { return agreedToDeletePreviousFolder; }
            set {
                agreedToDeletePreviousFolder = value;
                OnPropertyChanged(nameof(AgreedToDeletePreviousFolder));
            }
        }

        /// <summary>
        /// Gets or sets the visibility of the agreement to delete the previous settings data folder. It is visible only when the settings data folder exists.
        /// </summary>
        public Visibility AgreementVisible {
            get { return agreementVisible; }
            set {
                agreementVisible = value;
                OnPropertyChanged(nameof(AgreementVisible));
            }
        }

        /// <summary>
        /// Gets command to cancel installation.
        /// </summary>
        public ICommand CancelCmd {
            get { return new RelayCommand((o) => application.CancelCmd.Execute(null)); }
        }

        /// <summary>
        /// Gets command to navigate back to previous page.
        /// </summary>
        public ICommand BackCmd {
            get {
                return new RelayCommand((o) => {
                    var vm = new ServiceAccountViewModel(application, logger);
                    application.MsiProperty.IsAgreedToDeleteConfigurationPath = AgreedToDeletePreviousFolder;
                    var v = new ServiceAccountView() {
                        DataContext = vm
                    };
                    application.Content = v;
                    v.SetDefaultFocus();
                });
            }
        }

        /// <summary>
        /// Gets command to navigate to next page.
        /// </summary>
        public ICommand NextCmd {
            get {
                return new RelayCommand((o) => {
                    /* Be sure to check whether the existing folder is empty or not.
                     */
                    var hasFiles = !RENLAREL.Core.Utils.Utils.IsDirectoryNewOrEmpty(InstallPath);
                    if (hasFiles) {
                        /* Warn user that the installation target folder already contains files.
                         */
                        const MessageBoxImage MsgBoxImage = MessageBoxImage.Warning;
                        var Msg = R.WrongInstallPathMessage;
                        MessageBox.Show(Msg, string.Empty, MessageBoxButton.OK, MsgBoxImage, MessageBoxResult.OK);
                    }
                    else {
                        application.MsiProperty.IsAgreedToDeleteConfigurationPath = AgreedToDeletePreviousFolder;
                        var vm = new LicenseKeyViewModel(application, logger);
                        var v = new LicenseKeyView() {
                            DataContext = vm
                        };
                        application.Content = v;
                    }
                }, (o) => IsValid);
            }
        }

        /// <summary>
        /// Gets or sets localized resource.
        /// </summary>
        public Resource R {
            get {
                return r;
            }
            set {
                r = value;
                OnPropertyChanged(nameof(R));
            }
        }
        #endregion

        #region Methods

        public override void Dispose() {
            application = null;
            logger = null;
            browseInstallPathCmd = null;
            browseProgramDataPathCmd = null;
            base.Dispose();
        }

        /// <summary>
        /// Initialize all data.
        /// </summary>
        /// <param name="application">The reference of the application.</param>
        /// <param name="logger">The logger.</param>
        private void Initialize(IApplication application, ILogger logger) {
            this.application = application;
            this.logger = logger;
            R = application.Language.GetDeserializeJson<Resource>(nameof(InstallPathViewModel));
            Validator = new InstallPathValidation(application.Language);
            if (string.IsNullOrEmpty(InstallPath))
                // Set the default value of InstallPath.
                InstallPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), "Zenrevex Software", application.MsiProperty.ServiceName);
            if (string.IsNullOrEmpty(ProgramDataPath))
                // Set the default value of ProgramDataPath.
                ProgramDataPath = RENLAREL.Core.Utils.Utils.GetDefaultProgramDataPath(application.MsiProperty.ServiceName);
            CheckInstallPath();
            application.Options.TryGetValue("AppInstallSize", out var reqspace);
            requiredSpace = reqspace ?? "100MB";
            application.Title = R.Title;
            application.Subtitle = R.Subtitle;
        }

        /// <summary>
        /// Check whether settings data folder exists or not.
        /// </summary>
        private void CheckInstallPath() {
            var placedPath = ProgramDataPath;
            FoundSettingsDataInfo = string.Format(R.FoundSettingsDataInfo, placedPath);
            if (Directory.Exists(placedPath)) {
                AgreementVisible = Visibility.Visible;
                AgreedToDeletePreviousFolder = application.MsiProperty.IsAgreedToDeleteConfigurationPath;
            }
            else {
                AgreementVisible = Visibility.Hidden;
                AgreedToDeletePreviousFolder = true;
            }
        }
        #endregion

        /// <summary>
        /// Provides members for localized resource.
        /// </summary>
        public class Resource {
            public string Title { get; set; }
            public string Subtitle { get; set; }
            public string InfoLabel { get; set; }
            public string InstallPathLabel { get; set; }
            public string ProgramDataPathLabel { get; set; }
            public string RequiredSpaceLabel { get; set; }
            public string ProgramDataPathInfo { get; set; }
            public string ProgramDataPathWarning { get; set; }
            public string FoundSettingsDataInfo { get; set; }
            public string AgreeToDeleteLabel { get; set; }
            public string BrowseLabel { get; set; }
            public string WrongInstallPathMessage { get; set; }
            public string BackLabel { get; set; }
            public string NextLabel { get; set; }
            public string CancelLabel { get; set; }
        }
    }
}
