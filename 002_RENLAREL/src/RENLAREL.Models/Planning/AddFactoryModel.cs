namespace RENLAREL.Models.Planning;

/// <summary>
/// A new factory, possibly copied from a source factory.
/// </summary>
public class AddFactoryModel
{
    public string SourceFactoryID { get; set; }
    public string TargetFactoryID { get; set; }
    public string TargetFactoryName { get; set; }
}
