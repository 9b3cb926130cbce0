namespace RENLAREL.Models.Integration.StepDetails;

/// <summary>
/// Details of a step that runs a SQL command on the cluster.
/// </summary>
public class SqlExecutionStepDetails : IStepDetails
{
    public string StepTypeCode { get; set; }
    public string SqlCommand { get; set; }

    public SqlExecutionStepDetails()
    {
        this.StepTypeCode = "SqlExecution";
    }
}
