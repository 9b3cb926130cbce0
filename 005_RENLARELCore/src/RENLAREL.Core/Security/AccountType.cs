namespace RENLAREL.Core.Security
{
    public enum AccountType
    {
        LocalComputerAccount,
        DomainUser,
        ManagedServiceAccount,
        NetworkServiceAccount,
        LocalSystemAccount,
        LocalServiceAccount
    }
}
