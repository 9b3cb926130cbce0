namespace RENLAREL.Models.DatabaseSettings;

/// <summary>
/// A database object as listed by the object explorer.
/// </summary>
public class ObjectMetadata
{
    public string ObjectSchema { get; set; }
    public string ObjectName { get; set; }
    public string ObjectType { get; set; }
    public DateTime? ModifyDate { get; set; }
}
