/*
 * Holds a schedule's next run time and name. Pipeline and schedule IDs are derived by splitting
 * the name on '/', and both derived values are left out of JSON.
 */
using System.Text.Json.Serialization;

namespace RENLAREL.DTOs;

#pragma warning disable CS1591
/*
  Used for parsing PS Object "SqlDeploy.Schedule"
  Example:
  {
    "Id":  "1001/9999/PIPELINE_TFS_GET_LATEST/dfe6b90a-52e2-404d-aa48-f0b49e2bac87",
    "NextRun":  "2023-12-06T07:47:54"
  }
*/
public class ScheduleDto
{
    public DateTime? NextRun { get; init; }
    public string Name { get; set; }

    [JsonIgnore]
    public string? PipelineID => this.Name.Contains('/')
                               ? this.Name?.Split('/')[2]
                               : null;

    /// <summary>
    /// With no slash, the whole name is the schedule ID; for "a/b/c/d", PipelineID is "c" and
    /// ScheduleID is "d".
    /// </summary>
    [JsonIgnore]
    public string? ScheduleID => this.Name.Contains('/')
                               ? this.Name?.Split('/')[3]
                               : this.Name;
}
