namespace RENLAREL.Models.Integration.BulkLoad;

/// <summary>
/// Outcome of a bulk load.
/// </summary>
public class BulkLoadExecutionResult
{
    public string DestinationTableName { get; set; }
    public long TransferredRows { get; set; }
}
