namespace RENLAREL.Models.Planning;

/// <summary>
/// Rename (move) of a factory.
/// </summary>
public class MoveFactoryModel
{
    public string SourceFactoryID { get; set; }
    public string TargetFactoryID { get; set; }
    public string TargetFactoryName { get; set; }
}
