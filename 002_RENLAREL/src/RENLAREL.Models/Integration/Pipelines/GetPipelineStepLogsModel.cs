namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// Query of the step logs of a pipeline execution.
/// </summary>
public class GetPipelineStepLogsModel
{
    public string PipelineID { get; set; }
    public string StepID { get; set; }
    public string ExecutionID { get; set; }

    public void Deconstruct(out string pipelineID, out string stepID, out string executionID)
    {
        pipelineID = this.PipelineID;
        stepID = this.StepID;
        executionID = this.ExecutionID;
    }
}
