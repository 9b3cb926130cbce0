namespace RENLAREL.Models.Planning;

/// <summary>
/// A factory (sx_pf_GET_Factory).
/// </summary>
public class Factory
{
    public string FactoryID { get; set; }
    public string NameShort { get; set; }
    public string NameLong { get; set; }
    public string CommentUser { get; set; }
    public string CommentDev { get; set; }
    public string ResponsiblePerson { get; set; }
    public string ImageName { get; set; }

    /// <summary>
    /// The user's right on the factory: "Read" or "Write".
    /// </summary>
    public string Right { get; set; }
}
