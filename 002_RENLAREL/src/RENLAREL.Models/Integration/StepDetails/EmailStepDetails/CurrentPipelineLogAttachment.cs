namespace RENLAREL.Models.Integration.StepDetails.EmailStepDetails;

/// <summary>
/// Attachment made of the log of the running pipeline execution.
/// </summary>
public class CurrentPipelineLogAttachment : IEmailStepAttachment
{
    public string AttachmentType { get; set; } = "CurrentPipelineLog";
    public string Name { get; set; }
}
