namespace RENLAREL.Core.Security
{
    /// <summary>
    /// Service account type.
    /// </summary>
    public enum AccountType
    {
        /// <summary>
        /// Local user. If not found create local user with random password.
        /// </summary>
        LocalUser,

        /// <summary>
        /// Managed Service Account (GMSA). Work with non domain environment with 2 domain controllers, which are able to create GMSA principal.
        /// </summary>
        ADManagedServiceAccount,

        /// <summary>
        /// Create / Recreate local account with random password. Add to Admin group. 
        /// </summary>
        CreateLocalUser,
        /// <summary>
        /// Numeric values follow declaration order, starting with LocalUser = 0. Reordering changes
        /// the meaning of any stored numbers.
        /// </summary>
        LocalComputerAccount,
        DomainUser,
        ManagedServiceAccount,
        NetworkServiceAccount,
        LocalSystemAccount,
        LocalServiceAccount
    }
}
