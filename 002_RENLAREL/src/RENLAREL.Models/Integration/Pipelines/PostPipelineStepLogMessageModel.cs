namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// Message of a running pipeline step, with the step it belongs to.
/// </summary>
public class PostPipelineStepLogMessageModel
{
    public string ExecutionID { get; set; }
    public string PipelineID { get; set; }
    public string StepID { get; set; }
    public string StepName { get; set; }
    public string LogMessage { get; set; }

    public PostPipelineStepLogMessageModel()
    {
    }

    public PostPipelineStepLogMessageModel(string executionID, PipelineStep step, string logMessage)
    {
        this.ExecutionID = executionID;
        this.PipelineID = step?.PipelineID;
        this.StepID = step?.StepID;
        this.StepName = step?.StepName;
        this.LogMessage = logMessage;
    }

    public PostPipelineStepLogMessageModel(PostPipelineStepLogMessageModel model, string logMessage)
    {
        this.ExecutionID = model.ExecutionID;
        this.PipelineID = model.PipelineID;
        this.StepID = model.StepID;
        this.StepName = model.StepName;
        this.LogMessage = logMessage;
    }

    public PostPipelineStepLogMessageModel(PipelineLog log, string logMessage)
    {
        this.ExecutionID = log.ExecutionID;
        this.PipelineID = log.PipelineID;
        this.StepID = log.StepID;
        this.LogMessage = logMessage;
    }
}
