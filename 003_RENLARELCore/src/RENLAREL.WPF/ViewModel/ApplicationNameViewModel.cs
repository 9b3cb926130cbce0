/*
 * Drives the installer page where the application and Windows service names are entered. Both
 * properties read and write application.MsiProperty directly, so the values persist across page
 * changes. On creation the page loads its texts and proposes a service name that no installed
 * service uses yet. It also lists installed services whose names start with one of a few fixed
 * prefixes. Back opens the licence agreement page, and Next opens the service account page once
 * validation passes.
 */
using FluentValidation.Results;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging;
using RENLAREL.Core.Extensions;
using RENLAREL.WPF.Commands;
using RENLAREL.WPF.View;
using RENLAREL.WPF.ViewModel.Validation;
using System;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Input;

namespace RENLAREL.WPF.ViewModel
{
    public class ApplicationNameViewModel : ValidationViewModelBase
    {
        #region Private Members

        private Resource r = null;
        private IApplication application = null;
        private ILogger logger = null;

        #endregion

        #region Constructors

        /// <summary>
        /// Comma-separated list of matching installed services, or the not-found label; set once in
        /// Initialize.
        /// </summary>
        public string ExistingServices { get; set; } = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationNameViewModel"/> class.
        /// </summary>
        public ApplicationNameViewModel()
        {
            Initialize(new DummyApplication(), NullLogger.Instance);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationNameViewModel"/> class.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <exception cref="System.NullReferenceException">Application can not be null</exception>
        public ApplicationNameViewModel(IApplication application, ILogger logger)
        {
            Initialize(application, logger);
        }
        #endregion

        public override void Dispose()
        {
            application = null;
            logger = null;

            base.Dispose();
        }

        /// <summary>
        /// Has no backing field: reads and writes go straight to MsiProperty, so the value survives
        /// navigating away and back.
        /// </summary>
        public string ApplicationName
        {
            get { return application.MsiProperty.ApplicationName; }
            set
            {
                application.MsiProperty.ApplicationName = value;
                OnPropertyChanged(nameof(ApplicationName));
            }
        }

        public string ServiceName
        {
            get { return application.MsiProperty.ServiceName; }
            set 
            { 
                application.MsiProperty.ServiceName = value;
                OnPropertyChanged(nameof(ServiceName));
            }
        }

        #region Commands
        public ICommand BackCmd
        {
            get
            {
                return new RelayCommand((o) =>
                {
                    LicenceAgreementViewModel vm = new LicenceAgreementViewModel(application, logger);
                    LicenceAgreementView v = new LicenceAgreementView() { DataContext = vm };
                    application.Content = v;
                    v.SetDefaultFocus();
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
        public ICommand NextCmd
        {
            get
            {
                return new RelayCommand((o) =>
                {
                    ServiceAccountViewModel vm = new ServiceAccountViewModel(application, logger);
                    ServiceAccountView v = new ServiceAccountView() { DataContext = vm };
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
        #region Private Methods

        /// <summary>
        /// Initializes the specified application.
        /// </summary>
        /// <param name="application">The application.</param>
        private void Initialize(IApplication application, ILogger logger)
        {
            this.application = application;
            this.logger = logger;

            R = application.Language.GetDeserializeJson<Resource>(nameof(ApplicationNameViewModel), logger);
            Validator = new ApplicationNameValidation(application.Language);

            application.Title = R.Title;
            application.Subtitle = R.Subtitle;
            Validate(""); // Update validation count

            // Proposes a free service name by comparing lower-cased names against every installed
            // service. For example, if MsiProperty.ServiceName is Foo and services foo and Foo-00
            // exist, the loop tries Foo-00 and then Foo-01. The two-digit counter is always
            // appended to the original name, not to the previous candidate.
            ServiceController[] services = ServiceController.GetServices();
            var serviceName = application.MsiProperty.ServiceName;
            var serviceNameToLower = serviceName.ToLower();
            int index = 0;
            while (services.Any(x => x.ServiceName.ToLower().Equals(serviceNameToLower)))
            {
                serviceName = $"{application.MsiProperty.ServiceName}-{index:00}";
                serviceNameToLower = serviceName.ToLower();
                index++;
            }
            // Must run after R is set, because the not-found case returns
            // R.ExistingServicesNotFoundLabel.
            ExistingServices = GetExistingRENLARELServices(services);
            // Assigning through the property writes the proposed name back into MsiProperty and
            // notifies the view.
            ServiceName = serviceName;
        }

        private string GetExistingRENLARELServices(ServiceController[] services)
        {
            // StartsWith here is case-sensitive, unlike the lower-cased comparison in Initialize.
            string[] validRENLARELServiceNamePrefixes = { "RENLAREL", "DataFactory", "CPCE" };

            var RENLARELServices = services
                  .Where(s => validRENLARELServiceNamePrefixes.Any(prefix => s.ServiceName.StartsWith(prefix)))
                  .Select(s => s.ServiceName)
                  .ToList();

            // Aggregate joins the names as "A, B, C"; the Count check is needed because Aggregate
            // without a seed throws on an empty sequence.
            return RENLARELServices.Count > 0 ? RENLARELServices.Aggregate((s, n) => s + ", " + n) : R.ExistingServicesNotFoundLabel;
        }
        #endregion
        #region Data Binding

        /// <summary>
        /// Texts for this page, filled from the language JSON loaded under this class's name.
        /// </summary>
        public class Resource
        {
            public string Title { get; set; }
            public string Subtitle { get; set; }
            public string ServiceName { get; set; }
            public string ServiceNamePopupInfo { get; set; }
            public string Help { get; set; }
            public string ExistingServicesLabel { get; set; }
            public string ExistingServicesNotFoundLabel { get; set; }
            public string BackLabel { get; set; }
            public string NextLabel { get; set; }
            public string CancelLabel { get; set; }
        }
        #endregion
    }
}
