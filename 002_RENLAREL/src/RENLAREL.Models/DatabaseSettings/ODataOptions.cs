namespace RENLAREL.Models.DatabaseSettings;

/// <summary>
/// Credentials of the OData feed of a cluster.
/// </summary>
public class ODataOptions
{
    public string Username { get; set; }
    public string Password { get; set; }
}
