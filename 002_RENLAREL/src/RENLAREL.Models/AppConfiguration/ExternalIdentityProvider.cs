namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// An external OpenID Connect identity provider users may sign in with.
/// </summary>
public class ExternalIdentityProvider
{
    /// <summary>
    /// Authentication scheme name of the provider.
    /// </summary>
    public string Scheme { get; set; }
    public string DisplayName { get; set; }
    public string Authority { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public ExternalIdentityProviderClaims Claims { get; set; }
}

/// <summary>
/// Which claims of the external provider hold which user information.
/// </summary>
public class ExternalIdentityProviderClaims
{
    /// <summary>
    /// Claim type that holds the user name (default: the name claim).
    /// </summary>
    public string UserName { get; set; }
}
