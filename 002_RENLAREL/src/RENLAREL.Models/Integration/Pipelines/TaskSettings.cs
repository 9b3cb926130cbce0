namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// A pipeline run to put into the execution queue.
/// </summary>
public class TaskSettings
{
    public string ServerName { get; set; }
    public string ClusterName { get; set; }
    public string PipelineID { get; set; }
    public string ScheduleID { get; set; }
    public string StartedBy { get; set; }
    public bool IsScheduled { get; set; }

    public static TaskSettings CreateScheduledTask(string serverName, string clusterName, string pipelineID, string scheduleID)
    {
        return new TaskSettings
        {
            ServerName = serverName,
            ClusterName = clusterName,
            PipelineID = pipelineID,
            ScheduleID = scheduleID,
            StartedBy = $"Scheduler '{scheduleID}'",
            IsScheduled = true
        };
    }

    public static TaskSettings CreateManualTask(string serverName, string clusterName, string pipelineID, string startedBy)
    {
        return new TaskSettings
        {
            ServerName = serverName,
            ClusterName = clusterName,
            PipelineID = pipelineID,
            StartedBy = startedBy,
            IsScheduled = false
        };
    }
}
