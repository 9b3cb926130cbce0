/*
 * Backs the installer step that picks the account the service will run under: an existing local
 * user, a local user to be created, or a domain managed service account. Initialize loads the
 * localized strings, builds AccountTypes, reads the host and domain name from IPGlobalProperties,
 * and preselects either the account already stored on application.MsiProperty or a default.
 * NextCmd turns the current selection into an Account. It can create the local user through the
 * WinNT directory provider and checks the password on a background task behind the busy overlay.
 * It then stores the account on MsiProperty and swaps application.Content to the install path
 * view. The same application and logger are handed on to every view model this step opens.
 */
using FluentValidation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RENLAREL.Core;
using RENLAREL.Core.Extensions;
using RENLAREL.Core.Security;
using RENLAREL.WPF.Application;
using RENLAREL.WPF.Commands;
using RENLAREL.WPF.View;
using RENLAREL.WPF.ViewModel.Validation;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IAccounts = RENLAREL.WPF.DirectoryService.Accounts;

namespace RENLAREL.WPF.ViewModel
{
    /// <summary>
    /// NextCmd can only execute while the inherited IsValid is true, and Initialize assigns a
    /// ServiceAccountValidation as the Validator.
    /// </summary>
    public class ServiceAccountViewModel : ValidationViewModelBase
    {
        /// <summary>
        /// InitializeLocalUsers and the catch block in Initialize read this field right after
        /// setting the property, so both always hold the same instance.
        /// </summary>
        private AccountTypeInfo selectedAccountType;
        private Account selectedLocalUserAccount;

        #region Resource

        /// <summary>
        /// Filled by application.Language.GetDeserializeJson under the key
        /// nameof(ServiceAccountViewModel). SignInToLabel and ATADManagedServiceAccount are used as
        /// format strings with the domain name as the argument.
        /// </summary>
        public class Resource
        {
            public string Title { get; set; }
            public string Subtitle { get; set; }
            public string AccountTypeLabel { get; set; }
            public string HostLabel { get; set; }
            public string DomainLabel { get; set; }
            public string UsernameLabel { get; set; }
            public string LocalUsernamePopupInfo { get; set; }
            public string DomainUsernamePopupInfo { get; set; }
            public string PasswordLabel { get; set; }
            public string ValidatePasswordLabel { get; set; }
            public string DisableCredentialCheckLabel { get; set; }
            public string CapsLockOnLabel { get; set; }
            public string SignInToLabel { get; set; }
            public string ATLocalSystem { get; set; }
            public string ATLocalUser { get; set; }
            public string CreateLocalUser { get; set; }
            public string ATADManagedServiceAccount { get; set; }
            public string NewAccountCreatedMessage { get; set; }
            public string ValidatingUserMessage { get; set; }
            public string InvalidUserCredentialsMessage { get; set; }
            public string NoLocalUsersFoundHeading { get; set; }
            public string NoLocalUsersFoundMessage { get; set; }
            public string InfoHeading1 { get; set; }
            public string InfoHeading2 { get; set; }
            public string InfoHeading3 { get; set; }
            public string InfoText1 { get; set; }
            public string InfoText2 { get; set; }
            public string InfoText3 { get; set; }
            public string AdministratorWarning { get; set; }
            public string CreateLocalUserAccountErrorMessage { get; set; }
            public string SearchLabel { get; set; }
            public string BackLabel { get; set; }
            public string NextLabel { get; set; }
            public string CancelLabel { get; set; }
        }

        #endregion Resource

        private Resource r;
        private IApplication application;
        private ILogger logger;

        /// <summary>
        /// Runs the same Initialize as the other constructor, with a DummyApplication and
        /// NullLogger.Instance, which discards every log entry.
        /// </summary>
        public ServiceAccountViewModel()
        {
            Initialize(new DummyApplication(), NullLogger.Instance);
        }

        public ServiceAccountViewModel(IApplication application, ILogger logger)
        {
            Initialize(application, logger);
        }

        /// <summary>
        /// GetUserCredentials and NextCmd both read SelectedAccountType.Type, so a type must be
        /// selected before Next runs.
        /// </summary>
        public AccountTypeInfo SelectedAccountType { 
            get => selectedAccountType;
            set
            {
                selectedAccountType = value;
                OnPropertyChanged(nameof(SelectedAccountType));
            }
        }
        public Account SelectedLocalUserAccount
        {
            get => selectedLocalUserAccount;
            set { 
                selectedLocalUserAccount = value;
                OnPropertyChanged(nameof(SelectedLocalUserAccount));
            }
        }
        /// <summary>
        /// Both are set in Initialize and, unlike most properties here, raise no change
        /// notification. DomainName stays empty when the machine reports no domain.
        /// </summary>
        public string HostName { get; set; } = string.Empty;
        public string DomainName { get; set; } = string.Empty;
        /// <summary>
        /// For a HostName of "PC01" this yields "PC01\".
        /// </summary>
        public string HostNameLabel => HostName + "\\";

        /// <summary>
        /// Initialize fills it in this order: CreateLocalUser, then LocalUser, then the domain type
        /// when a domain exists. The Initialize catch block replaces the whole list, and
        /// AccountTypes then returns the new list without notifying.
        /// </summary>
        private List<AccountTypeInfo> accountTypes = new List<AccountTypeInfo>();
        public List<AccountTypeInfo> AccountTypes => accountTypes;


        /// <summary>
        /// InitializeLocalUsers replaces it with the result of GetAccounts. If that result is null,
        /// the later FirstOrDefault calls in Initialize throw and Initialize's catch block takes
        /// over.
        /// </summary>
        private List<Account> localUserAccounts = new List<Account>();
        public List<Account> LocalUserAccounts => localUserAccounts;

        private string username = string.Empty;
        public string Username
        {
            get => username;
            set
            {
                username = value;
                OnPropertyChanged(nameof(Username));
            }
        }

        private string password = string.Empty;
        public string Password
        {
            get => password;
            set
            {
                password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        /// <summary>
        /// A non-empty value combined with the CreateLocalUser type is what makes NextCmd create
        /// the account.
        /// </summary>
        private string passwordValidate = string.Empty;
        public string PasswordValidate
        {
            get => passwordValidate;
            set
            {
                passwordValidate = value;
                OnPropertyChanged(nameof(PasswordValidate));
            }
        }

        private string signInToLabel = string.Empty;
        public string SignInToLabel
        {
            get => signInToLabel;
            set
            {
                signInToLabel = value;
                OnPropertyChanged(nameof(SignInToLabel));
            }
        }

        /// <summary>
        /// When true, NextCmd stores the account and moves on without the busy overlay, without
        /// creating an account and without password validation.
        /// </summary>
        private bool disableCredentialCheck = false;
        public bool DisableCredentialCheck
        {
            get => disableCredentialCheck;
            set
            {
                disableCredentialCheck = value;
                OnPropertyChanged("DisableCredentialCheck");
            }
        }


        /// <summary>
        /// Every read builds a new RelayCommand, which forwards to the application-wide cancel
        /// command with a null parameter.
        /// </summary>
        public ICommand CancelCmd
        {
            get => new RelayCommand((o) => application.CancelCmd.Execute(null));
        }

        /// <summary>
        /// Returns to the application name step by giving it the same application and logger and
        /// replacing application.Content.
        /// </summary>
        public ICommand BackCmd
        {
            get => new RelayCommand((o) =>
            {
                var vm = new ApplicationNameViewModel(application, logger);
                ApplicationNameView view = new() { DataContext = vm };
                application.Content = view;
            });
        }

        public ICommand NextCmd
        {
            get => new RelayCommand((o) =>
            {
                // A new source is made for each click. Cancel on the busy overlay cancels it (see
                // OpenBusyViewModel), and the background task checks the token between steps.
                var cs = new CancellationTokenSource();
                var token = cs.Token;

                try
                {
                    var user = GetUserCredentials();

                    if (DisableCredentialCheck)
                    {
                        application.MsiProperty.ServiceAccount = user;
                        GoToInstallPathView();
                        return;
                    }

                    // The overlay only opens on the checked path, so DisableCredentialCheck never
                    // shows it.
                    OpenBusyViewModel(R.ValidatingUserMessage, cs);

                    // The work runs off the UI thread, which is why the navigation below goes
                    // through application.Dispatcher.Invoke.
                    Task.Run(() =>
                    {
                        if (token.IsCancellationRequested)
                            return;                        

                        // For example, type CreateLocalUser with PasswordValidate "abc" creates
                        // the user. A LocalUser selection, or an empty PasswordValidate, skips
                        // creation.
                        var create = !string.IsNullOrEmpty(PasswordValidate) && SelectedAccountType.Type == AccountType.CreateLocalUser;
                        if(create)
                        {
                            // The returned guid is not used here. A creation failure shows a
                            // message box but does not stop the validation below.
                            CreateLocalUserAccount(user);
                        }

                        // Validate user can run the service.
                        if (token.IsCancellationRequested)
                            return;

                        var validation = new ServiceAccountValidation(application.Language);
                        // Uses the same validation class as Validator, run against this view model
                        // through a fresh ValidationContext.
                        var validated = validation.ValidatePassword(new ValidationContext<ServiceAccountViewModel>(this));
                        if (token.IsCancellationRequested)
                            return;

                        if (validated)
                        {
                            // The overlay is closed and the account stored before navigating, so
                            // the next view starts without the busy state.
                            application.Dispatcher.Invoke(() => {
                                CloseBusyViewModel();
                                application.MsiProperty.ServiceAccount = user;
                                GoToInstallPathView();
                            });
                        }
                        else
                        {           
                            application.BusyViewModel.Message = R.InvalidUserCredentialsMessage;

                            // The overlay keeps the error message for five seconds and then
                            // closes. If the user cancels first, the token stops both the delay
                            // and the continuation.
                            Task.Delay(5000, token).ContinueWith((onErrorTask) =>
                            {
                                CloseBusyViewModel();
                            }, token);
                        }
                    }, token);
                }
                catch(Exception ex)
                {
                    // Only exceptions from the code before Task.Run reaches its delegate land
                    // here. Exceptions thrown inside the background task do not reach this catch.
                    DisplayErrorMessageBox("There was a error while trying to access the next view.\n\n" + ex.Message);
                    application.BusyViewModel.Message = "There was a error while trying to access the next view, you will be redirected shortly...";

                    Task.Delay(5000, token).ContinueWith((onErrorTask) =>
                    {
                        CloseBusyViewModel();
                    }, token);
                }
            }, (o) => IsValid);
        }

        public ICommand SearchCmd
        {
            // This view model is passed to the search view model. SetDefaultFocus is called on the
            // view after application.Dialog.ShowDialog.
            get => new RelayCommand((o) =>
            {                
                var vm = new DomainSearchAccountViewModel(this, application, logger);
                DomainAccountSearch view = new() { DataContext = vm };
                application.Dialog.ShowDialog(view);
                view.SetDefaultFocus();
            });
        }

        /// <summary>
        /// Raises a change notification so bindings to R's labels refresh when the whole resource
        /// object is replaced.
        /// </summary>
        public Resource R {
            get => r;
            set { 
                r = value;
                OnPropertyChanged(nameof(R));
            }
        }

        /// <summary>
        /// Drops the references before base.Dispose. After this, R is null and any command that
        /// reaches application would fail.
        /// </summary>
        public override void Dispose()
        {            
            r = null;
            application = null;
            logger = null;
            base.Dispose();
        }

        
        /// <summary>
        /// R must be loaded first, because the title, the Get...AccountType helpers and the message
        /// boxes all read their text from it.
        /// </summary>
        private void Initialize(IApplication application, ILogger logger) 
        {
            this.application = application;
            this.logger = logger;                        
            R = application.Language.GetDeserializeJson<Resource>(nameof(ServiceAccountViewModel));

            Validator = new ServiceAccountValidation(application.Language);
            application.Title = R.Title;
            application.Subtitle = R.Subtitle;

            try
            {
                // Get the type of accounts that can be used to run this service.
                InitializeCreateLocalUserType();
                // Runs after the create-type step, which puts CreateLocalUser ahead of LocalUser
                // in AccountTypes.
                InitializeLocalUsers();

                // find the computer's hostname, if in a domain enter Active Directory account info ..
                var network = IPGlobalProperties.GetIPGlobalProperties();

                // The computer name
                HostName = network.HostName;
                // The domain name
                string domainName = network.DomainName;
                if (!string.IsNullOrEmpty(domainName))
                {
                    DomainName = domainName;
                    InitializeDomainUsers(domainName);
                    // For a domain "corp.local", the label is formatted with "CORP.LOCAL".
                    SignInToLabel = string.Format(R.SignInToLabel, domainName.ToUpper());                    
                }

                // NextCmd stores the chosen account on MsiProperty, so a stored account here is
                // restored into the fields.
                var account = application.MsiProperty.ServiceAccount;
                if(account != null)
                {
                    // FirstOrDefault leaves the selection null if the stored type is not in
                    // AccountTypes, for example a domain account when no domain was found.
                    SelectedAccountType = AccountTypes.FirstOrDefault(x => x.Type == account.Type);
                    Username = account.Username;
                    Password = account.Password;
                    if (account.Type == AccountType.LocalUser)
                    {
                        var username = Username.ToLower();
                        // Matches case-insensitively by lower-casing both sides, so "factory1"
                        // selects "Factory1".
                        SelectedLocalUserAccount = LocalUserAccounts.FirstOrDefault(x => x.Username.ToLower().Equals(username));
                    }
                }
                else 
                {                    
                    // Without a domain, the first local user whose name starts with "Factory"
                    // (case-sensitive) is preferred, then the first local user. With no local
                    // users at all, the type falls back to creating one.
                    if (string.IsNullOrEmpty(domainName))
                    {
                        // Look for a Factory account and select it
                        SelectedLocalUserAccount = LocalUserAccounts.Where(x => x.Username.StartsWith("Factory")).FirstOrDefault() 
                            ?? LocalUserAccounts.FirstOrDefault();                        

                        if(SelectedLocalUserAccount != null)
                        {
                            Username = SelectedLocalUserAccount.Username;
                            SelectedAccountType = AccountTypes.First(x => x.Type == AccountType.LocalUser);                            
                        }
                        else
                        {
                            SelectedAccountType = AccountTypes.First(x => x.Type == AccountType.CreateLocalUser);                                                    
                        }
                    }
                    else
                    {
                        // First cannot miss here, because InitializeDomainUsers added this type
                        // whenever the domain name is non-empty.
                        SelectedAccountType = AccountTypes.First(x => x.Type == AccountType.ADManagedServiceAccount);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure above leaves a two-entry list, CreateLocalUser and LocalUser, with
                // CreateLocalUser selected.
                DisplayErrorMessageBox(ex.Message);
                SelectedAccountType = GetCreateLocalUserAccountType();                
                accountTypes = new List<AccountTypeInfo>
                {
                    selectedAccountType, GetLocalUserAccountType()
                };
            }
        }

        private void InitializeLocalUsers()
        {
            // The instance added to the list is the same one that is selected, so the list and the
            // selection match by reference.
            SelectedAccountType = GetLocalUserAccountType();
            AccountTypes.Add(selectedAccountType);

            localUserAccounts = IAccounts.GetAccounts(AccountType.LocalUser);
            // With no local users, the selection switches to creating one and a warning built from
            // the R texts is shown.
            if(localUserAccounts == null || !localUserAccounts.Any())
            {
                SelectedAccountType = GetCreateLocalUserAccountType();                
                DisplayWarningMessageBox(R.NoLocalUsersFoundHeading, R.NoLocalUsersFoundMessage);
            }
        }

        private void InitializeDomainUsers(string domainName)
        {            
            // The display name is R.ATADManagedServiceAccount formatted with the raw domain name.
            AccountTypes.Add(new AccountTypeInfo { 
                Name = string.Format(R.ATADManagedServiceAccount, domainName),
                Type = AccountType.ADManagedServiceAccount
            });
        }

        private void InitializeCreateLocalUserType()
        {            
            AccountTypes.Add(GetCreateLocalUserAccountType());
        }

        private void OpenBusyViewModel(string message, CancellationTokenSource source)
        {
            application.BusyViewModel.Message = message;
            // The overlay's cancel closes it first and then cancels the token. The background task
            // notices only at its next token check.
            application.BusyViewModel.CancelCmd = new RelayCommand((obj) =>
            {
                CloseBusyViewModel();
                source.Cancel();
            });

            application.BusyViewModel.IsBusy = true;
        }

        private void CloseBusyViewModel()
        {            
            application.BusyViewModel.Message = string.Empty;
            application.BusyViewModel.IsBusy = false;            
        }

        private Account GetUserCredentials()
        {
            // The type defaults to LocalUser, so a CreateLocalUser selection produces a LocalUser
            // account. Only the managed service account branch sets DomainName.
            Account account = new()
            {
                Type = AccountType.LocalUser
            };

            switch (SelectedAccountType.Type)
            {
                case AccountType.LocalUser:
                case AccountType.CreateLocalUser:
                    account.Username = Username;
                    account.Password = Password;
                    break;
                case AccountType.ADManagedServiceAccount:
                    account.Type = AccountType.ADManagedServiceAccount;
                    account.DomainName = DomainName;
                    account.Username = Username;
                    account.Password = Password;
                    break;
            }
            return account;
        }

        /// <summary>
        /// Binds to the local machine through the WinNT provider. Returns the new account's guid,
        /// or an empty string on failure. Only DirectoryServicesCOMException is logged, but every
        /// failure is shown in a message box.
        /// </summary>
        private string CreateLocalUserAccount(Account user)
        {
            string guid = string.Empty;
            try
            {                
                using (DirectoryEntry entry = new DirectoryEntry("WinNT://" + Environment.MachineName))
                {
                    guid = CreateUserAccount(entry, user.Username, user.Password);
                }
            }
            catch (Exception e)
            {
                if (e is DirectoryServicesCOMException)
                    logger.LogError("Error while trying to create a new Local User Account: " + e.Message);
                DisplayErrorMessageBox(R.CreateLocalUserAccountErrorMessage + "\n\n" + e.Message);
            }

            return guid;
        }

        /// <summary>
        /// Prefixes the name with "CN=" because LDAP child entries are named by relative
        /// distinguished name. Failures are only logged, and an empty string is returned.
        /// </summary>
        private string CreateDomainUserAccount(string ldapPath, Account user)
        {
            string guid = string.Empty;
            try
            {
                using (DirectoryEntry entry = new DirectoryEntry("LDAP://" + ldapPath))
                {
                    guid = CreateUserAccount(entry, "CN=" + user.Username, user.Password);
                }
            }
            catch (Exception e)
            {
                logger.LogError("Error while trying to create a new Domain User Account: " + e.Message);
            }

            return guid;
        }

        /// <summary>
        /// Adds a child of class "user", sets its password and writes UserFlags 65536, then
        /// commits. Nothing is saved until CommitChanges. Both the new entry and the passed-in
        /// parent entry are closed here before the guid is returned.
        /// </summary>
        private string CreateUserAccount(DirectoryEntry dirEntry, string userName, string userPassword)
        {            
            DirectoryEntry newUser = dirEntry.Children.Add(userName, "user");
            newUser.Invoke("SetPassword", new object[] { userPassword });
            newUser.Invoke("Put", new object[] { "UserFlags", 65536 });
            newUser.CommitChanges();

            string guid = newUser.Guid.ToString();

            dirEntry.Close();
            newUser.Close();

            return guid;
        }

        /// <summary>
        /// Like BackCmd, this switches pages by replacing application.Content, with the same
        /// application and logger passed on.
        /// </summary>
        private void GoToInstallPathView()
        {
            var vm = new InstallPathViewModel(application, logger);            
            InstallPathView view = new() { DataContext = vm };
            application.Content = view;
        }

        /// <summary>
        /// Each call returns a new instance, which is why Initialize finds list entries by Type
        /// rather than by reference.
        /// </summary>
        private AccountTypeInfo GetCreateLocalUserAccountType()
        {
            return new AccountTypeInfo
            {
                Name = R.CreateLocalUser,
                Type = AccountType.CreateLocalUser
            };
        }

        /// <summary>
        /// Like GetCreateLocalUserAccountType, it takes its display name from R, so R must already
        /// be loaded.
        /// </summary>
        private AccountTypeInfo GetLocalUserAccountType()
        {
            return new AccountTypeInfo
            {
                Name = R.ATLocalUser,
                Type = AccountType.LocalUser
            };
        }

        /// <summary>
        /// Blocks until the user presses OK.
        /// </summary>
        private void DisplayWarningMessageBox(string caption, string message)
        {
            MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
        }

        private void DisplayErrorMessageBox(string message)
        {
            // Prefixes the message with "Error:" and a blank line, and titles the box "Error".
            MessageBox.Show("Error:\n\n" + message, "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
        }
    }
}
