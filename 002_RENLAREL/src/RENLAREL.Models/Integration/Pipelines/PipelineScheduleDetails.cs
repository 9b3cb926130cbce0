namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// When a scheduled pipeline runs.
/// </summary>
public class PipelineScheduleDetails
{
    /// <summary>
    /// One of the <see cref="TimeUnitCodes"/>.
    /// </summary>
    public string TimeUnit { get; set; }
    public int ExecutionInterval { get; set; }
    public int DayOfMonth { get; set; }
    public int SelectedWeekday { get; set; }
    public bool LastDayOfMonth { get; set; }

    /// <summary>
    /// Days of the week (0 = Sunday) on which the pipeline does not run.
    /// </summary>
    public List<int> ExcludedDays { get; set; } = new();
    public DateTime SingleExecutionDate { get; set; }
    public DateTime ExecutionTime { get; set; }
    public DateTime? TimeFrom { get; set; }
    public DateTime? TimeTo { get; set; }

    /// <summary>
    /// Time zone of the local times below; when empty, the UTC times above are used.
    /// </summary>
    public string TimeZoneId { get; set; }
    public TimeSpan ExecutionLocalTime { get; set; }
    public TimeSpan? LocalTimeFrom { get; set; }
    public TimeSpan? LocalTimeTo { get; set; }
}
