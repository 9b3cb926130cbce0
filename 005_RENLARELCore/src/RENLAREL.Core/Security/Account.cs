/*
 * Holds a service account's type, domain, user name and password, and its strings default to
 * empty.
 */
namespace RENLAREL.Core.Security
{
    public class Account
    {
        public  AccountType Type { get; set; }

        public string DomainName { get; set; } = string.Empty;

        public string Username { get; set; } = string.Empty;

        public string Password { get; set; } = string.Empty;

    }
}
