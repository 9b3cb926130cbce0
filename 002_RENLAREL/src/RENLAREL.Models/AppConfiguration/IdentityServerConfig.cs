namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// The "AppConfiguration:IdentityServerConfig" section: the sign-in service used when Windows authentication is off.
/// </summary>
public class IdentityServerConfig
{
    /// <summary>
    /// Connection string of the database holding the users and the sign-in service's stores.
    /// </summary>
    public string ConnectionString { get; set; }
    public string Authority { get; set; }
    public List<string> ValidIssuers { get; set; } = new();

    /// <summary>
    /// Path of the .pfx certificate that tokens are signed with; without it a key is made for this run only.
    /// </summary>
    public string SigningCertificatePath { get; set; }
    public string SigningCertificatePassword { get; set; }
    public List<ExternalIdentityProvider> ExternalIdentityProviders { get; set; } = new();
    public ExternalIdentityProvider ZenrevexIdentityProvider { get; set; }
    public GuestUserConfig GuestUserConfig { get; set; }
}
