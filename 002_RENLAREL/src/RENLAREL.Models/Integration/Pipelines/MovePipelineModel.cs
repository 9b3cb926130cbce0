namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// Move of a pipeline in the display order.
/// </summary>
public class MovePipelineModel
{
    public string SourcePipelineID { get; set; }
    public string TargetPipelineID { get; set; }
}
