namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// Copy of a pipeline.
/// </summary>
public class CopyPipelineModel
{
    public string SourcePipelineID { get; set; }
    public string TargetPipelineID { get; set; }
}
