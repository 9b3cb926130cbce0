namespace RENLAREL.Models.Integration.StepDetails.EmailStepDetails;

/// <summary>
/// Attachment made of the result of a SQL script.
/// </summary>
public class SqlScriptAttachment : IEmailStepAttachment
{
    public string AttachmentType { get; set; } = "SqlScript";
    public string Name { get; set; }
    public string Script { get; set; }
    public string FileName { get; set; }
    public SqlScriptEmailAttachmentExportType ExportType { get; set; }
}
