namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// Copy of a pipeline step into a pipeline.
/// </summary>
public class CopyPipelineStepModel
{
    public string SourcePipelineID { get; set; }
    public string SourceStepID { get; set; }
    public string TargetPipelineID { get; set; }
}
