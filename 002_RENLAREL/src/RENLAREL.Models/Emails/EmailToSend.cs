namespace RENLAREL.Models.Emails;

/// <summary>
/// An email with its attachment files, ready for the mail server.
/// </summary>
public class EmailToSend
{
    public string EmailID { get; set; }
    public string EmailSubject { get; set; }
    public string EmailText { get; set; }

    /// <summary>
    /// Recipients, separated by ';'.
    /// </summary>
    public string EmailRecipients { get; set; }
    public List<FileAttachment> EmailAttachments { get; set; } = new();
}
