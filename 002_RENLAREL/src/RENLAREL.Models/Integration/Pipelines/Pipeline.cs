using RENLAREL.Validators;

namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// A pipeline (system.spGET_Pipelines / spPOST_Pipeline).
/// </summary>
public class Pipeline
{
    public string PipelineID { get; set; }
    public string PipelineName { get; set; }
    public string PipelineDescription { get; set; }
    public string PipelineDescriptionIconColor { get; set; }
    public string EmailNotificationCODE { get; set; }
    public int OrderOfDisplay { get; set; }

    /// <summary>
    /// Whether the pipeline has schedules and whether any of them is active.
    /// </summary>
    public SchedulesState SchedulesState { get; set; }
    public ValidationState ValidationState { get; set; }
}
