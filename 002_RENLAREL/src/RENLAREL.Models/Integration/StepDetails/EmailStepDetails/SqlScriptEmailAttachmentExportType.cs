namespace RENLAREL.Models.Integration.StepDetails.EmailStepDetails;

/// <summary>
/// File format of a SQL script attachment.
/// </summary>
public enum SqlScriptEmailAttachmentExportType
{
    XLSX,
    XLS,
    CSV
}
