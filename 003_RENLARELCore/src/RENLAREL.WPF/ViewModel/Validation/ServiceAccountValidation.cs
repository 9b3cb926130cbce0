/*
 * Validates the service account settings in ServiceAccountViewModel. Each rule is a custom check
 * that reads the whole model, so the requirements depend on the selected account type. Managed
 * service accounts need a domain name and local users need a host name. Creating a new local user
 * needs a name not already in the local account list, plus matching password entries.
 * ValidatePassword is separate from the constructor rules: it checks credentials against the
 * machine or domain through System.DirectoryServices.AccountManagement, retries with the other
 * context type, and records a failure on Password.
 */
using FluentValidation;
using FluentValidation.Results;
using RENLAREL.Core;
using RENLAREL.Core.Extensions;
using RENLAREL.Core.Security;
using RENLAREL.WPF.Helpers;
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;

namespace RENLAREL.WPF.ViewModel.Validation
{
    public class ServiceAccountValidation : AbstractValidator<ServiceAccountViewModel>, IValidate, IDisposable
    {
        private Resource r;

        public ServiceAccountValidation(II18n i18n)
        {
            r = i18n.GetDeserializeJson<Resource>("ServiceAccountValidation");
            RuleFor(x => x.DomainName).Custom(DomainNameIsEmpty);
            RuleFor(x => x.HostName).Custom(HostNameIsEmpty);

            RuleFor(x => x.Username).Custom(UserNameIsInvalid);
            RuleFor(x => x.Password).Custom(PasswordIsEmpty);
            RuleFor(x => x.PasswordValidate).Custom(BeValidPasswordValidate);
        }

        public ValidationResult GenericValidate(object data)
        {
            return Validate((ServiceAccountViewModel)data);
        }

        public void Dispose()
        {
            r = null;
        }

        /// <summary>
        /// Only the ADManagedServiceAccount type needs a domain name; other types pass with it
        /// empty.
        /// </summary>
        private void DomainNameIsEmpty(string domainName, ValidationContext<ServiceAccountViewModel> context)
        {
            ServiceAccountViewModel vm = context.InstanceToValidate;
            if (vm.SelectedAccountType.Type == AccountType.ADManagedServiceAccount &&
                string.IsNullOrEmpty(vm.DomainName))
                context.AddFailure("DomainName", r.DomainNameNotEmptyMessage);
        }

        /// <summary>
        /// Only the LocalUser type needs a host name.
        /// </summary>
        private void HostNameIsEmpty(string hostName, ValidationContext<ServiceAccountViewModel> context)
        {
            ServiceAccountViewModel vm = context.InstanceToValidate;
            if (vm.SelectedAccountType.Type == AccountType.LocalUser &&
                string.IsNullOrEmpty(vm.HostName))
                context.AddFailure("HostName", r.HostNameNotEmptyMessage);
        }

        private void UserNameIsInvalid(string username, ValidationContext<ServiceAccountViewModel> context)
        {
            ServiceAccountViewModel vm = context.InstanceToValidate;
            if (string.IsNullOrEmpty(vm.Username))
            {
                context.AddFailure("Username", r.UserNameNotEmptyMessage);
            }
            else
            {
                // Each character of the username is tested against this set. For example,
                // "svc@corp" fails and the message gets " (@)" appended.
                string invalidCharacters = "@";
                bool containsInvalidCharacter = vm.Username.Intersect(invalidCharacters).Any();
                if (containsInvalidCharacter)
                    context.AddFailure("Username", r.UsernameContainsInvalidCharacters + $" ({invalidCharacters})");
            }
        }

        private void PasswordIsEmpty(string password, ValidationContext<ServiceAccountViewModel> context)
        {
            ServiceAccountViewModel vm = context.InstanceToValidate;
            if (string.IsNullOrEmpty(vm.Password))
                context.AddFailure("Password", r.PasswordNotEmptyMessage);
        }

        /// <summary>
        /// Local types validate against the machine named by HostName. Other types validate against
        /// the domain, using its NetBIOS name when ActiveDirectoryUtils finds one and the entered
        /// DomainName otherwise. If that fails, the same username, password and domain string are
        /// tried with the opposite context type before a failure is added. The return value lets
        /// callers act on the outcome.
        /// </summary>
        public bool ValidatePassword(ValidationContext<ServiceAccountViewModel> context)
        {
            ServiceAccountViewModel vm = context.InstanceToValidate;
            AccountType accountType = vm.SelectedAccountType.Type;
            bool localContext = accountType == AccountType.LocalUser || accountType == AccountType.CreateLocalUser;
            ContextType contextType = localContext ? ContextType.Machine : ContextType.Domain;
            string domain;
            if (localContext)
            {
                domain = vm.HostName;
            }
            else
            {
                var s = ActiveDirectoryUtils.GetNetbiosDomainName(vm.DomainName);
                domain = !string.IsNullOrEmpty(s) ? s : vm.DomainName;
            }

            bool valid = ValidateCredentials(vm.Username, vm.Password, contextType, domain);
            if (!valid)
            {
                var contextTypeAux = contextType == ContextType.Domain ? ContextType.Machine : ContextType.Domain;
                valid = ValidateCredentials(vm.Username, vm.Password, contextTypeAux, domain);
            }

            if (!valid)
                context.AddFailure("Password", r.PasswordNotValidMessage);
            return valid;
        }

        /// <summary>
        /// Applies only when a local user is to be created. The name, compared case-insensitively,
        /// must not already be in LocalUserAccounts. Only then are the two password entries
        /// compared, case-sensitively. An existing name is reported on Username rather than on
        /// PasswordValidate.
        /// </summary>
        private void BeValidPasswordValidate(string passwordValidate, ValidationContext<ServiceAccountViewModel> context)
        {
            ServiceAccountViewModel vm = context.InstanceToValidate;
            AccountType accountType = vm.SelectedAccountType.Type;
            if (accountType == AccountType.CreateLocalUser)
            {
                var localUsers = vm.LocalUserAccounts;
                string username = GetUsername(vm).ToLower();
                bool exists = localUsers.Any(a => a.Username.ToLower().Equals(username));

                if (!exists)
                {
                    if (!vm.Password.Equals(vm.PasswordValidate))
                        context.AddFailure("PasswordValidate", r.PasswordNotSameMessage);
                }
                else
                {
                    context.AddFailure("Username", r.UsernameAlreadyExistsMessage);
                }
            }
        }

        /// <summary>
        /// Returns the typed username, except for LocalUser with a selected account, where the
        /// selected account's name is used instead.
        /// </summary>
        private string GetUsername(ServiceAccountViewModel vm)
        {
            string username = vm.Username;
            switch (vm.SelectedAccountType.Type)
            {
                case AccountType.LocalUser:
                    if (vm.SelectedLocalUserAccount != null) username = vm.SelectedLocalUserAccount.Username;
                    break;
                case AccountType.ADManagedServiceAccount:
                    break;
                default:
                    break;
            }

            return username;
        }

        /// <summary>
        /// Credentials are checked only after the user is found in the context. A missing user, a
        /// wrong password or any exception gives false, and the exception message is written to the
        /// console.
        /// </summary>
        private bool ValidateCredentials(string username, string password, ContextType contextType, string domain)
        {
            bool valid = false;
            try
            {
                using PrincipalContext context = new PrincipalContext(contextType, domain);
                using UserPrincipal user = UserPrincipal.FindByIdentity(context, username);
                if (user != null)
                {
                    valid = context.ValidateCredentials(username, password, ContextOptions.Negotiate);
                }
            }
            catch (Exception ex)
            {
                string exMsg = $"Unable to login using provided credentials: {ex.Message}";
                Console.WriteLine(exMsg);
            }

            return valid;
        }

        public class Resource
        {
            public string DomainNameNotEmptyMessage { get; set; }
            public string HostNameNotEmptyMessage { get; set; }
            public string UserNameNotEmptyMessage { get; set; }
            public string PasswordNotEmptyMessage { get; set; }
            public string PasswordNotValidMessage { get; set; }
            public string PasswordNotSameMessage { get; set; }
            public string UsernameNotExistsMessage { get; set; }
            public string UsernameAlreadyExistsMessage { get; set; }
            public string UsernameContainsInvalidCharacters { get; set; }
        }
    }
}
