namespace RENLAREL.Models.Integration.StepDetails.EmailStepDetails;

/// <summary>
/// An attachment of an email step; its type follows AttachmentType.
/// </summary>
public interface IEmailStepAttachment
{
    /// <summary>
    /// "SqlScript", "RENLARELFile" or "CurrentPipelineLog".
    /// </summary>
    string AttachmentType { get; set; }

    string Name { get; set; }
}
