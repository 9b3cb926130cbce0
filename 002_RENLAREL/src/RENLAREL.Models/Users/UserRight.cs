namespace RENLAREL.Models.Users;

/// <summary>
/// A user's right on a planning object.
/// </summary>
public class UserRight
{
    public string UserName { get; set; }
    public string FactoryID { get; set; }
    public string ProductLineID { get; set; }

    /// <summary>
    /// "Read", "Write" or empty for none.
    /// </summary>
    public string Right { get; set; }
}
