namespace RENLAREL.Models.DatabaseSettings;

/// <summary>
/// Integration (pipeline) settings of a cluster.
/// </summary>
public class IntegrationPreferences
{
    public string IntegrationStartRoute { get; set; } = string.Empty;
    public long IntegrationTimeoutPeriodMin { get; set; } = 60;
    public bool SchedulerEnabled { get; set; }
    public string SchedulerOwnerServer { get; set; }
    public long BulkCopyBatchSize { get; set; } = Constants.ClusterConnector.BulkCopyBatchSize;
    public long EmailAttachmentFileSizeLimit { get; set; } = 10;
    public string EtlLogLevel { get; set; }
    public bool PipelineQueueEnabled { get; set; }
}
