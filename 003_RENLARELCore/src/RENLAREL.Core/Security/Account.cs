/*
 * Carries a service account's domain, user name, password and account type as plain settable
 * values.
 */
using System;
using System.Security.Principal;

namespace RENLAREL.Core.Security
{
    public class Account
    {
        public string DomainName { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public AccountType Type { get; set; }
    }
}
