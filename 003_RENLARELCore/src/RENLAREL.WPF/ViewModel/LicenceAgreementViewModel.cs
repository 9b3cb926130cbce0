using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RENLAREL.Core.Extensions;
using RENLAREL.WPF.Commands;
using RENLAREL.WPF.View;
using RENLAREL.WPF.ViewModel.Validation;
using System.Windows.Input;

namespace RENLAREL.WPF.ViewModel
{
    /// <summary>
    /// First page: the licence agreement, which must be agreed to before going on.
    /// </summary>
    public class LicenceAgreementViewModel : ValidationViewModelBase
    {
        #region Private Members

        private Resource r = null;
        private IApplication application = null;
        private ILogger logger = null;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenceAgreementViewModel"/> class.
        /// </summary>
        public LicenceAgreementViewModel()
        {
            Initialize(new DummyApplication(), NullLogger.Instance);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenceAgreementViewModel"/> class.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="logger">The logger.</param>
        public LicenceAgreementViewModel(IApplication application, ILogger logger)
        {
            Initialize(application, logger);
        }
        #endregion

        /// <summary>
        /// Gets or sets a value indicating whether the user agrees to the licence terms.
        /// </summary>
        public bool IsAgreed
        {
            get { return application.MsiProperty.IsAgreedToLicenceTerms; }
            set
            {
                application.MsiProperty.IsAgreedToLicenceTerms = value;
                OnPropertyChanged(nameof(IsAgreed));
            }
        }

        #region Commands
        public ICommand CancelCmd
        {
            get
            {
                return new RelayCommand((o) => application.CancelCmd.Execute(null));
            }
        }

        public ICommand NextCmd
        {
            get
            {
                return new RelayCommand((o) =>
                {
                    ApplicationNameViewModel vm = new ApplicationNameViewModel(application, logger);
                    ApplicationNameView v = new ApplicationNameView() { DataContext = vm };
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

            R = application.Language.GetDeserializeJson<Resource>(nameof(LicenceAgreementViewModel), logger);
            Validator = new LicenceAgreementValidation(application.Language);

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
            public string LicenceText { get; set; }
            public string AgreeLabel { get; set; }
            public string NextLabel { get; set; }
            public string CancelLabel { get; set; }
        }
        #endregion
    }
}
