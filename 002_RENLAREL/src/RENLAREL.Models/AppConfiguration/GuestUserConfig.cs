namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// A guest account offered on the login page.
/// </summary>
public class GuestUserConfig
{
    public string UserName { get; set; }
    public string DisplayName { get; set; }
}
