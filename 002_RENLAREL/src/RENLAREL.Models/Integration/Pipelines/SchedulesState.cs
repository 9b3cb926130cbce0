namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// State of the schedules of a pipeline.
/// </summary>
public enum SchedulesState
{
    None,
    Active,
    Disabled
}
