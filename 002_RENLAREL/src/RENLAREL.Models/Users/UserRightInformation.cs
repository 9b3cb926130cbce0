namespace RENLAREL.Models.Users;

/// <summary>
/// The current user's right on a factory or product line.
/// </summary>
public class UserRightInformation
{
    public string FactoryID { get; set; }
    public string ProductLineID { get; set; }

    /// <summary>
    /// "Read" or "Write".
    /// </summary>
    public string UserRight { get; set; }
}
