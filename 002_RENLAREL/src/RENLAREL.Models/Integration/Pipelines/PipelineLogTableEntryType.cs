namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// Kind of a row of the pipeline log table.
/// </summary>
public enum PipelineLogTableEntryType
{
    Execution,
    Scheduled,
    Queued
}
