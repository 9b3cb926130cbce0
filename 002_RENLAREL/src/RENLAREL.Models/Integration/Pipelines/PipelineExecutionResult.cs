namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// Outcome of a pipeline step execution.
/// </summary>
public class PipelineExecutionResult
{
    /// <summary>
    /// Status code of the execution, e.g. "Success", "Error", "Warning", "Finished (with errors)".
    /// </summary>
    public string ExecutionStatus { get; set; }
    public string ErrorMessage { get; set; }

    /// <summary>
    /// Details of the execution, e.g. the job log returned by Pentaho Carte.
    /// </summary>
    public string ExecutionDetails { get; set; }

    public PipelineExecutionResult()
    {
    }

    public PipelineExecutionResult(string executionStatus, string executionDetails)
    {
        this.ExecutionStatus = executionStatus;
        this.ExecutionDetails = executionDetails;
    }
}
