/*
 * Pairs an AccountType value with a name string.
 */
using RENLAREL.Core.Security;

public class AccountTypeInfo
{
    public string Name { get; set; }
    public AccountType Type { get; set; }
}
