namespace RENLAREL.Models.Integration.StepDetails.EmailStepDetails;

/// <summary>
/// Attachment made of a file below the RENLAREL ProgramData path.
/// </summary>
public class RENLARELFileAttachment : IEmailStepAttachment
{
    public string AttachmentType { get; set; } = "RENLARELFile";
    public string Name { get; set; }
    public string FilePath { get; set; }
}
