namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// Query of the pipeline logs.
/// </summary>
public class GetPipelineLogModel
{
    /// <summary>
    /// Only logs started at or after this time are read.
    /// </summary>
    public DateTime DateFrom { get; set; }
}
