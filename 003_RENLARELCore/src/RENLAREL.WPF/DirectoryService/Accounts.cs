using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using RENLAREL.Core.Security;

namespace RENLAREL.WPF.DirectoryService
{
    /// <summary>
    /// Lists the enabled user accounts of this machine or of its domain.
    /// </summary>
    public static class Accounts
    {
        /// <summary>
        /// Gets the accounts that can run the service: local users for <see cref="AccountType.LocalUser"/>
        /// and <see cref="AccountType.CreateLocalUser"/>, domain users otherwise.
        /// </summary>
        /// <param name="accountType">The account type.</param>
        public static List<Account> GetAccounts(AccountType accountType)
        {
            bool local = accountType == AccountType.LocalUser || accountType == AccountType.CreateLocalUser;
            return GetAccounts(local ? ContextType.Machine : ContextType.Domain, string.Empty);
        }

        /// <summary>
        /// Gets the enabled user accounts whose account name contains the search string.
        /// </summary>
        /// <param name="contextType">Machine for local accounts, Domain for the accounts of the machine's domain.</param>
        /// <param name="searchString">Part of the account name; all accounts when empty.</param>
        public static List<Account> GetAccounts(ContextType contextType, string searchString)
        {
            List<Account> accounts = new List<Account>();
            bool local = contextType == ContextType.Machine;

            using (PrincipalContext context = new PrincipalContext(contextType))
            using (UserPrincipal filter = new UserPrincipal(context))
            {
                filter.SamAccountName = string.IsNullOrEmpty(searchString) ? "*" : "*" + searchString + "*";

                using (PrincipalSearcher searcher = new PrincipalSearcher(filter))
                using (PrincipalSearchResult<Principal> results = searcher.FindAll())
                {
                    foreach (Principal principal in results)
                    {
                        if (principal is UserPrincipal user && user.Enabled != false)
                        {
                            accounts.Add(new Account()
                            {
                                Type = local ? AccountType.LocalUser : AccountType.ADManagedServiceAccount,
                                DomainName = local ? string.Empty : context.Name,
                                Username = user.SamAccountName
                            });
                        }
                        principal.Dispose();
                    }
                }
            }

            return accounts;
        }
    }
}
