namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// Row of the pipeline log table for a pipeline execution, a scheduled or a queued run, with the rows of its steps.
/// </summary>
public class PipelineLogTableEntry : PipelineLogTableEntryBase
{
    public string StartedBy { get; set; }
    public string ExecutionServerName { get; set; }
    public PipelineLogTableEntryType LogType { get; set; }
    public List<PipelineLogTableEntryBase> StepLogs { get; set; } = new();
}
