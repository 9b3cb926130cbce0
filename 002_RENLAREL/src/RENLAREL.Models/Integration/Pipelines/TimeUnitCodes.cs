namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// Codes of the time unit of a pipeline schedule (<see cref="PipelineScheduleDetails.TimeUnit"/>).
/// </summary>
public static class TimeUnitCodes
{
    public const string Single = "Single";
    public const string Minute = "Minute";
    public const string Hour = "Hour";
    public const string Day = "Day";
    public const string Week = "Week";
    public const string Month = "Month";
}
