/*
 * Backs a dialog that lists domain accounts and hands the chosen username to a
 * ServiceAccountViewModel. Accounts are fetched once on a background task when the view model is
 * created, then placed behind a CollectionViewSource on the dispatcher thread. The Username text
 * filters the list by case-insensitive substring and also receives the name of a clicked account.
 * A counter stops such a click from re-filtering the list. OK writes the name back to the owning
 * view model and closes the dialog; Cancel only closes it.
 */
namespace RENLAREL.WPF.ViewModel
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Diagnostics.CodeAnalysis;
    using System.DirectoryServices.AccountManagement;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Logging.Abstractions;
    using RENLAREL.WPF.Commands;
    using RENLAREL.Core.Extensions;
    using RENLAREL.Core.Security;
    using RENLAREL.Core.Data;
    using System.Collections.ObjectModel;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public class DomainSearchAccountViewModel : ViewModelBase
    {
        #region Private Members

        private string username = string.Empty;
        /// <summary>
        /// Above zero while SelectedAccount is updating Username, which suppresses the view refresh
        /// in the Username setter.
        /// </summary>
        private int onPropertyChangedExecCount = 0;
        private Account selectedAccount = null;
        /// <summary>
        /// Stays null until the background load succeeds; in a designer it holds two sample
        /// accounts.
        /// </summary>
        private ObservableCollection<Account> allAccounts;
        private CollectionViewSource accounts = new CollectionViewSource();

        private Resource r = null;
        /// <summary>
        /// Owning view model into which OkCmd writes the chosen username.
        /// </summary>
        private ServiceAccountViewModel serviceAccountVM = null;
        private IApplication application = null;
        private ILogger logger = null;

        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DomainSearchAccountViewModel"/> class.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public DomainSearchAccountViewModel()
        {
            Initialize(new ServiceAccountViewModel(), new DummyApplication(), NullLogger.Instance);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DomainSearchAccountViewModel"/> class.
        /// </summary>
        /// <param name="application">The application.</param>
        public DomainSearchAccountViewModel(ServiceAccountViewModel serviceAccountVM, IApplication application, ILogger logger)
        {
            Initialize(serviceAccountVM, application, logger);
        }
        #endregion

        public ICollectionView Accounts
        {
            get { return accounts.View; }
        }

        public string Username
        {
            get { return username; }
            set
            {
                username = value;
                OnPropertyChanged(nameof(Username));
                // Only typed text refreshes the filter. Selecting "admin" from a list filtered by
                // "ad" copies "admin" into Username without a refresh, so other matches such as
                // "badger" stay listed.
                if (onPropertyChangedExecCount == 0) Accounts?.Refresh();
            }
        }

        public Account SelectedAccount
        {
            get { return selectedAccount; }
            set
            {
                selectedAccount = value;
                // Incremented around the Username assignment so the nested setter sees a nonzero
                // count; the decrement restores it even when value is null.
                onPropertyChangedExecCount++;
                OnPropertyChanged(nameof(SelectedAccount));
                // A null selection leaves Username unchanged.
                if (value != null) Username = value.Username;
                onPropertyChangedExecCount--;
            }
        }

        public string AppVersion
        {
            get
            {
                return application.MsiProperty.AppVersion;
            }
            set
            {
                OnPropertyChanged(nameof(AppVersion));
            }
        }

        #region Commands

        public ICommand CancelCmd
        {
            get
            {
                // Closes the dialog without changing the owning view model.
                return new RelayCommand((o) => application.Dialog.Close());
            }
        }

        public ICommand OkCmd
        {
            get
            {
                return new RelayCommand((o) =>
                {
                    // An empty Username leaves the owning view model's value as it was.
                    if (!string.IsNullOrEmpty(Username)) serviceAccountVM.Username = Username;

                    application.Dialog.Close();
                });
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

        /// <summary>
        /// Detaches the filter handler and source, then nulls the CollectionViewSource; SetAccounts
        /// checks for that null, so a load that finishes after disposal does not assign a source.
        /// </summary>
        public override void Dispose()
        {
            if (accounts != null)
            {
                accounts.Filter -= Accounts_Filter;
                accounts.Source = null;
                accounts = null;
            }
            base.Dispose();
        }
        #region Private Methods

        private void Initialize(ServiceAccountViewModel serviceAccountVM, IApplication application, ILogger logger)
        {
            this.serviceAccountVM = serviceAccountVM;
            this.application = application;
            this.logger = logger;

            // Dialog texts are read from the language resources under this class's name.
            R = application.Language.GetDeserializeJson<Resource>(nameof(DomainSearchAccountViewModel), null);

            // The handler is attached before any Source is set, so every list assigned later is
            // filtered.
            accounts.Filter += Accounts_Filter;

            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                allAccounts = new ObservableCollection<Account>();
                allAccounts.Add(new Account() { Username = "sampleuser", Type = AccountType.ADManagedServiceAccount });
                allAccounts.Add(new Account() { Username = "demouser", Type = AccountType.ADManagedServiceAccount });
                accounts.Source = allAccounts;
            }
            else
            {
                var vmlocal = this; 

                application.BusyViewModel.IsBusy = true;

                // The domain query runs with an empty search string; failures are logged as
                // warnings and returned as a failed Result, which leaves the list empty.
                Task.Run(() =>
                {
                    try
                    {
                        List<Account> results = RENLAREL.WPF.DirectoryService.Accounts.GetAccounts(ContextType.Domain, "");
                        
                        return new Result<List<Account>>(results);
                    }
                    catch (Exception ex)
                    {
                        var message = $"Failed to initialize domain accounts. Error: { ex.ToJson() }";
                        logger.LogWarning(message);

                        return new Result<List<Account>>(message);
                    }
                }).ContinueWith(t =>
                {
                    var result = t.Result;
                    var vm = vmlocal;
                    var dispatcher = application.Dispatcher;

                    // The collection and busy flag are updated on the UI thread through the
                    // application's dispatcher; IsBusy is cleared whether or not loading
                    // succeeded.
                    dispatcher.Invoke(() => 
                    {
                        if (t.IsCompleted && result.Success)
                        {
                            allAccounts = new ObservableCollection<Account>();
                            var results = result.Data;
                            foreach (var item in results)
                            {
                                allAccounts.Add(item);
                            }
                            SetAccounts(allAccounts);
                        }                    
                        vm.application.BusyViewModel.IsBusy = false;
                    });

                });
            }
        }

        /// <summary>
        /// Re-raises Accounts so bindings pick up the view for the new source, and returns early
        /// once Dispose has nulled accounts.
        /// </summary>
        private void SetAccounts(ObservableCollection<Account> data)
        {
            if (accounts == null) return;
            accounts.Source = allAccounts;
            OnPropertyChanged(nameof(Accounts));
        }

        /// <summary>
        /// With an empty Username every account passes. Otherwise an account passes when its
        /// lower-cased username contains the lower-cased text; for example, "Ad" matches
        /// "sqladmin".
        /// </summary>
        private void Accounts_Filter(object sender, FilterEventArgs e)
        {
            if (string.IsNullOrEmpty(Username))
            {
                e.Accepted = true;
            }
            else
            {
                var account = e.Item as Account;
                var term = Username.ToLower();
                e.Accepted = account.Username.ToLower().Contains(term);
            }
        }
        #endregion
        #region Data Binding

        /// <summary>
        /// Texts for the dialog, filled from the language JSON loaded under this class's name.
        /// </summary>
        public class Resource
        {
            public string Title { get; set; }
            public string Hint { get; set; }
            public string UsernameLabel { get; set; }
            public string ApplyLabel { get; set; }
            public string CancelLabel { get; set; }
        }
        #endregion
    }
}
