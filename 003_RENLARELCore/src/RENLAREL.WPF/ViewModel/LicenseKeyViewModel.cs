using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using RENLAREL.Core.Enums;
using RENLAREL.Core.Extensions;
using RENLAREL.WPF.Commands;
using RENLAREL.WPF.View;
using RENLAREL.WPF.ViewModel.Validation;
using System.Windows.Input;

namespace RENLAREL.WPF.ViewModel
{
    /// <summary>
    /// Page to give the licence: a licence key (fetched from the licence server at install) or a licence file.
    /// </summary>
    public class LicenseKeyViewModel : ValidationViewModelBase
    {
        #region Private Members

        private Resource r = null;
        private IApplication application = null;
        private ILogger logger = null;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseKeyViewModel"/> class.
        /// </summary>
        public LicenseKeyViewModel()
        {
            Initialize(new DummyApplication(), NullLogger.Instance);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseKeyViewModel"/> class.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="logger">The logger.</param>
        public LicenseKeyViewModel(IApplication application, ILogger logger)
        {
            Initialize(application, logger);
        }
        #endregion

        /// <summary>
        /// Gets or sets how the licence is given.
        /// </summary>
        public LicenseFetchType LicenseFetchType
        {
            get { return application.MsiProperty.LicenseFetchType; }
            set
            {
                application.MsiProperty.LicenseFetchType = value;
                OnPropertyChanged(nameof(LicenseFetchType));
                OnPropertyChanged(nameof(IsLicenseKey));
                OnPropertyChanged(nameof(IsLicenseFile));
                Validate(); // the other field's check applies now
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the licence is given as key (radio button).
        /// </summary>
        public bool IsLicenseKey
        {
            get { return LicenseFetchType == LicenseFetchType.LicenseKey; }
            set { if (value) LicenseFetchType = LicenseFetchType.LicenseKey; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the licence is given as file (radio button).
        /// </summary>
        public bool IsLicenseFile
        {
            get { return LicenseFetchType == LicenseFetchType.LicenseFile; }
            set { if (value) LicenseFetchType = LicenseFetchType.LicenseFile; }
        }

        /// <summary>
        /// Gets or sets the licence key.
        /// </summary>
        public string LicenseKey
        {
            get { return application.MsiProperty.LicenseKey; }
            set
            {
                application.MsiProperty.LicenseKey = value;
                OnPropertyChanged(nameof(LicenseKey));
            }
        }

        /// <summary>
        /// Gets or sets the path of the licence file.
        /// </summary>
        public string LicenseFilePath
        {
            get { return application.MsiProperty.LicenseFilePath; }
            set
            {
                application.MsiProperty.LicenseFilePath = value;
                OnPropertyChanged(nameof(LicenseFilePath));
            }
        }

        #region Commands
        public ICommand BrowseLicenseFileCmd
        {
            get
            {
                return new RelayCommand((o) =>
                {
                    OpenFileDialog dialog = new OpenFileDialog() { Filter = R.LicenseFileFilter, FileName = LicenseFilePath };
                    if (dialog.ShowDialog() == true)
                        LicenseFilePath = dialog.FileName;
                });
            }
        }

        public ICommand CancelCmd
        {
            get
            {
                return new RelayCommand((o) => application.CancelCmd.Execute(null));
            }
        }

        public ICommand BackCmd
        {
            get
            {
                return new RelayCommand((o) =>
                {
                    InstallPathViewModel vm = new InstallPathViewModel(application, logger);
                    InstallPathView v = new InstallPathView() { DataContext = vm };
                    application.Content = v;
                    v.SetDefaultFocus();
                });
            }
        }

        public ICommand NextCmd
        {
            get
            {
                return new RelayCommand((o) =>
                {
                    UrlViewModel vm = new UrlViewModel(application, logger);
                    UrlView v = new UrlView() { DataContext = vm };
                    application.Content = v;
                    v.SetDefaultFocus();
                }, (o) => IsValid);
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
            application = null;
            logger = null;

            base.Dispose();
        }

        #region Private Methods

        private void Initialize(IApplication application, ILogger logger)
        {
            this.application = application;
            this.logger = logger;

            R = application.Language.GetDeserializeJson<Resource>(nameof(LicenseKeyViewModel), logger);
            Validator = new LicenseKeyValidation(application.Language);

            application.Title = R.Title;
            application.Subtitle = R.Subtitle;
            Validate(""); // Update validation count
        }
        #endregion

        #region Data Binding

        public class Resource
        {
            public string Title { get; set; }
            public string Subtitle { get; set; }
            public string LicenseKeyLabel { get; set; }
            public string LicenseFileLabel { get; set; }
            public string LicenseFileFilter { get; set; }
            public string BrowseLabel { get; set; }
            public string Help { get; set; }
            public string BackLabel { get; set; }
            public string NextLabel { get; set; }
            public string CancelLabel { get; set; }
        }
        #endregion
    }
}
