/*
 * Service account kinds; SettingsHelper parses one from its name text.
 */
namespace RENLAREL.CA.Data
{
    public enum AccountType
    {
        LocalUser,
        ADManagedServiceAccount,
        None
    }
}
