/*
 * Drives the installer page where administrator accounts are chosen: candidates sit in allAccounts
 * and are shown through the FilteredAccounts view, and chosen accounts are moved into
 * SelectedAccounts. A search queries local machine accounts on a background task. When the host
 * reports a domain name it also queries domain accounts. The candidate list is then rebuilt on the
 * dispatcher thread while the shared busy indicator is shown. On start the page restores
 * administrators saved earlier in MsiProperty and adds the signed-in user. Back and Next write the
 * selected names into MsiProperty.Administrators before replacing the application's content with
 * the neighbouring page.
 */
namespace RENLAREL.WPF.ViewModel
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using System.Net.NetworkInformation;
    using System.Collections.ObjectModel;
    using System.DirectoryServices.AccountManagement;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Logging.Abstractions;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows.Data;
    using RENLAREL.WPF.Commands;
    using RENLAREL.WPF.View;
    using RENLAREL.Core.Extensions;
    using RENLAREL.WPF.ViewModel.Administrators;
    using RENLAREL.WPF.ViewModel.Validation;
    using RENLAREL.WPF.DirectoryService;
    using RENLAREL.WPF.Helpers;
    using RENLAREL.Core.Security;
    using System.Security.Principal;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using RENLAREL.Core.Data;

    public class AdministratorsViewModel : ValidationViewModelBase
    {
        #region Private Members

        private IApplication application = null;
        private ILogger logger = null;
        private Resource r = null;
        /// <summary>
        /// Search text typed by the user. SearchCmd reads it when it runs, and AddAdminCmd uses it
        /// as the name of a manually added account.
        /// </summary>
        private string filter = string.Empty;

        /// <summary>
        /// View over allAccounts; Initialize binds its Source and Dispose detaches it.
        /// </summary>
        private CollectionViewSource filteredAccounts = new CollectionViewSource();
        /// <summary>
        /// Candidates not yet chosen; SelectAsAdministrator and RemoveFromAdministrators move items
        /// between this collection and selectedAccounts.
        /// </summary>
        private ObservableCollection<ItemViewModel> allAccounts = new ObservableCollection<ItemViewModel>();
        private ObservableCollection<ItemViewModel> selectedAccounts = new ObservableCollection<ItemViewModel>();

        private string adminValidationMessage = string.Empty;
        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AdministratorsViewModel"/> class.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public AdministratorsViewModel()
        {
            // Parameterless constructor backed by a placeholder application and a logger that
            // discards output, so the page can be created without a real installer host, such as
            // in a designer.
            Initialize(new DummyApplication(), NullLogger.Instance);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="AdministratorsViewModel"/> class.
        /// </summary>
        /// <param name="application">The application.</param>
        public AdministratorsViewModel(IApplication application, ILogger logger)
        {
            Initialize(application, logger);
        }
        #endregion

        public ICollectionView FilteredAccounts
        {
            get { return filteredAccounts.View; }
        }
        /// <summary>
        /// Setting the text only raises change notification; no search runs until SearchCmd is
        /// executed.
        /// </summary>
        public string Filter
        {
            get { return filter; }
            set
            {
                filter = value;
                OnPropertyChanged(nameof(Filter));
            }
        }
        public ObservableCollection<ItemViewModel> SelectedAccounts
        {
            get { return selectedAccounts; }
            set
            {
                selectedAccounts = value;
                OnPropertyChanged(nameof(SelectedAccounts));
            }
        }

        public string AdminValidationMessage
        {
            get { return adminValidationMessage; }
            set
            {
                adminValidationMessage = value;
                OnPropertyChanged(nameof(AdminValidationMessage));
            }
        }

        /// <summary>
        /// Moves an item from the candidates into the selection, then reruns validation so IsValid,
        /// which NextCmd's can-execute check reads, follows the new selection.
        /// </summary>
        public void SelectAsAdministrator(ItemViewModel item)
        {
            SelectedAccounts.Add(item);
            allAccounts.Remove(item);

            Validate(""); // Update validation count
        }

        /// <summary>
        /// Reverse of SelectAsAdministrator: the item goes back to the end of the candidate list
        /// and validation is rerun.
        /// </summary>
        public void RemoveFromAdministrators(ItemViewModel item)
        {
            SelectedAccounts.Remove(item);
            allAccounts.Add(item);

            Validate(""); // Update validation count
        }

        #region Commands
        /// <summary>
        /// Each get returns a new RelayCommand; the task returned by LoadAccounts is not awaited,
        /// so the command returns while accounts load in the background.
        /// </summary>
        public ICommand SearchCmd
        {
            get
            {
                return new RelayCommand((o) =>
                {
                    LoadAccounts(this, Filter);
                });
            }
        }
        public ICommand AddAdminCmd
        {
            get
            {
                return new RelayCommand((o) =>
                {
                    // AdminNameValidation is run against this view model separately from the
                    // AdministratorsValidation set as Validator in Initialize, and its messages
                    // are shown through AdminValidationMessage.
                    AdminNameValidation adminNameValidation = new AdminNameValidation(application.Language);
                    FluentValidation.Results.ValidationResult results = adminNameValidation.Validate(this);

                    if (results.IsValid)
                    {
                        // A typed name becomes a new item, is placed among the candidates and is
                        // then selected through the item, the same sequence Initialize uses for
                        // saved administrators.
                        ItemViewModel item = new ItemViewModel(this);
                        item.Name = Filter;
                        allAccounts.Add(item);
                        item.SelectAsAdministrator();

                        // Clearing the message on success removes error text left from an earlier
                        // failed attempt.
                        AdminValidationMessage = "";
                    }
                    else
                    {
                        AdminValidationMessage = results.ToString();
                    }
                });
            }
        }
        public ICommand CancelCmd
        {
            get
            {
                // Delegates to the application's shared cancel command, the same one the other
                // pages use.
                return new RelayCommand((o) => application.CancelCmd.Execute(null)); 
            }
        }
        public ICommand BackCmd
        {
            get
            {
                return new RelayCommand((o) =>
                {
                    // Need to know the mode
                    var urlItem = application.MsiProperty.Urls.First();
                    string mode = urlItem.Scheme.ToLower();
 
                    // Save administrator to msi property
                    application.MsiProperty.Administrators = SelectedAccounts.Select(vma => vma.Name).ToList();

                    UrlViewModel vm = new UrlViewModel(application, logger);
                    UrlView v = new UrlView() { DataContext = vm };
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
                    // Save administrator to msi property
                     application.MsiProperty.Administrators = SelectedAccounts.Select(vma => vma.Name).ToList();

                    InstallViewModel vm = new InstallViewModel (application, logger);
                    InstallView v = new InstallView() { DataContext = vm };
                    application.Content = v;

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

        /// <summary>
        /// Disposes each candidate item, then empties and releases allAccounts and detaches the
        /// view's Source before the base class cleans up.
        /// </summary>
        public override void Dispose()
        {
            application = null;
            logger = null;

            foreach (ItemViewModel vma in allAccounts) vma.Dispose();
            if (allAccounts != null)
            {
                allAccounts.Clear();
                allAccounts = null;
            }
            if (filteredAccounts != null)
            {
                filteredAccounts.Source = null;
            }
            base.Dispose();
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

            // Page texts are loaded from the language resources under this class's name; R must be
            // set before Title and Subtitle are read from it.
            R = application.Language.GetDeserializeJson<Resource>(nameof(AdministratorsViewModel), null);
            Validator = new AdministratorsValidation(application.Language);

            application.Title = R.Title;
            application.Subtitle = R.Subtitle;

            // The source is bound before any items are added, so the view reflects every later
            // addition.
            filteredAccounts.Source = allAccounts;

            // In a designer, 30 sample candidates named Item0 to Item29 are shown, and no saved
            // administrators or current user are added.
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                for (int index = 0; index < 30; index++)
                {
                    ItemViewModel item = new ItemViewModel(this);
                    item.Name = "Item" + index;
                    allAccounts.Add(item);
                }
            }
            else
            {
                // Add Admin
                List<string> administrators = this.application.MsiProperty.Administrators;
                // A null or empty saved list adds nothing; otherwise each saved name becomes an
                // item that is placed among the candidates and then selected.
                if (administrators != null && administrators.Count > 0)
                {
                    foreach (string admin in administrators)
                    {
                        ItemViewModel item = new ItemViewModel(this);
                        item.Name = admin;
                        allAccounts.Add(item);
                        item.SelectAsAdministrator();
                    }
                }

                // Add current Admin
                AddCurrentUserAsAdministrator();
            }
        }

        /// <summary>
        /// Sets IsBusy on the calling thread and builds candidate items on a thread-pool thread. It
        /// then switches back through the application's dispatcher to replace allAccounts. Query
        /// exceptions are logged as warnings and turned into a failed Result, which leaves the
        /// current candidates unchanged. In both cases validation reruns and IsBusy is cleared.
        /// </summary>
        private Task LoadAccounts(AdministratorsViewModel ctx, string searchString = "")
        {
            application.BusyViewModel.IsBusy = true;

            return Task.Run(() =>
            {
                try
                {
                    List<ItemViewModel> hostsVmCollection = new List<ItemViewModel>();

                    // Get local accounts
                    IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();

                    var localAccounts = Accounts.GetAccounts(ContextType.Machine, searchString);
                    // Local accounts are prefixed with the host name; for example, user bob on
                    // host PC1 becomes PC1\bob.
                    var localDomain = properties.HostName;

                    foreach (var localAccount in localAccounts)
                    {
                        hostsVmCollection.Add(new ItemViewModel(this)
                        {
                            Name = $"{localDomain}\\{localAccount.Username}",
                            CurrentAccountType = ItemViewModel.AccountType.Local
                        });
                    }

                    // Get Domain accounts
                    var domainName = properties.DomainName;
                    // When DomainName is empty, the domain query is skipped and only local
                    // accounts are returned.
                    if (!string.IsNullOrEmpty(domainName))
                    {
                        // Domain accounts are prefixed with the NetBIOS domain name from
                        // ActiveDirectoryUtils instead of the DNS domain name.
                        var netBiosDomainName = ActiveDirectoryUtils.GetNetbiosDomainName(domainName);

                        var domainAccounts = Accounts.GetAccounts(ContextType.Domain, searchString);
                        foreach (var domainAccount in domainAccounts)
                        {
                            hostsVmCollection.Add(new ItemViewModel(this)
                            {
                                Name = $"{netBiosDomainName}\\{domainAccount.Username}",
                                CurrentAccountType = ItemViewModel.AccountType.ActiveDirectory
                            });
                        }
                    }

                    return new Result<List<ItemViewModel>>(hostsVmCollection);
                }
                catch (Exception ex)
                {
                    var message = $"Failed to load accounts. Error: {ex.ToJson()}";
                    logger.LogWarning(message);

                    return new Result<List<ItemViewModel>>(message);
                }
            }).ContinueWith(t =>
            {
                var result = t.Result;
                var vm = ctx;
                var dispatcher = application.Dispatcher;

                // Invoke runs the update on the UI thread, where WPF requires bound collections
                // and properties to be changed.
                dispatcher.Invoke(() =>
                {
                    if (t.IsCompleted && result.Success)
                    {
                        vm.allAccounts.Clear();
                        var items = result.Data;
                        foreach (var item in items)
                        {
                             // Accounts already in SelectedAccounts are left out, so a search does
                             // not also list a chosen account as a candidate.
                             if (!SelectedAccounts.Contains(item))
                            {
                                vm.allAccounts.Add(item);  
                            }
                        }
                        vm.OnPropertyChanged(nameof(vm.FilteredAccounts));
                    }

                    vm.Validate(""); // Update validation count
                    vm.application.BusyViewModel.IsBusy = false;
                });
            });
        }

        private void AddCurrentUserAsAdministrator()
        {
            WindowsIdentity userNow = WindowsIdentity.GetCurrent();
            var domain = Environment.UserDomainName;

            ItemViewModel.AccountType accountType = ItemViewModel.AccountType.Local;
            // The account counts as Active Directory whenever the user's domain differs from the
            // machine name. For example, domain PC1 on machine PC1 gives Local, while domain CORP
            // gives ActiveDirectory. The comparison is case-sensitive.
            if (domain != null && !domain.Equals(Environment.MachineName))
            {
                accountType = ItemViewModel.AccountType.ActiveDirectory;
            }

            ItemViewModel currentUserItem = new ItemViewModel(this)
            {
                Name = domain + "\\" + Environment.UserName,
                CurrentAccountType = accountType
            };

            // Name matching is exact and case-sensitive, so pc1\bob and PC1\bob count as different
            // entries.
            ItemViewModel existAllAccount = allAccounts.FirstOrDefault(x => x.Name.Equals(currentUserItem.Name));
            ItemViewModel existSelectedAccount = selectedAccounts.FirstOrDefault(x => x.Name.Equals(currentUserItem.Name));

            if (existAllAccount == null && existSelectedAccount == null)
            {
                allAccounts.Add(currentUserItem);
                currentUserItem.SelectAsAdministrator();
            }
        }

        #endregion
        #region Data Binding

        /// <summary>
        /// Texts for this page, filled from the JSON resource that Initialize loads under this
        /// class's name.
        /// </summary>
        public class Resource
        {
            public string Title { get; set; }
            public string Subtitle { get; set; }
            public string SearchLabel { get; set; }
            public string AddAdminButtonTooltip { get; set; }
            public string SearchButtonLabel { get; set; }
            public string LocalAccountsLabel { get; set; }
            public string ADAccountsLabel { get; set; }
            public string SelectedLabel { get; set; }
            public string Help { get; set; }
            public string BackLabel { get; set; }
            public string NextLabel { get; set; }
            public string CancelLabel { get; set; }
        }
        #endregion
    }
}
