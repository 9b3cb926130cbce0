using Newtonsoft.Json;

namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// Schedule of a pipeline (system.spGET_PipelineSchedules / spPOST_PipelineSchedule).
/// </summary>
public class PipelineSchedule
{
    public string PipelineID { get; set; }
    public string ScheduleID { get; set; }
    public string ScheduleName { get; set; }
    public string ScheduleDescription { get; set; }
    public bool Active { get; set; }

    /// <summary>
    /// The schedule details as stored in the database (JSON of <see cref="ScheduleDetails"/>).
    /// </summary>
    public string ScheduleDetailsJSON
    {
        get => this.ScheduleDetails != null ? JsonConvert.SerializeObject(this.ScheduleDetails) : null;
        set
        {
            if (!string.IsNullOrEmpty(value))
            {
                this.ScheduleDetails = JsonConvert.DeserializeObject<PipelineScheduleDetails>(value);
            }
        }
    }

    public PipelineScheduleDetails ScheduleDetails { get; set; }
}
