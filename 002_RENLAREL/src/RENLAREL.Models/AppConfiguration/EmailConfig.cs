namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// SMTP settings for sending emails.
/// </summary>
public class EmailConfig
{
    public string SmtpHost { get; set; }
    public string SmtpUser { get; set; }
    public string SmtpPassword { get; set; }
    public string Encryption { get; set; }
    public string EmailSenderAddress { get; set; }
    public int SmtpPort { get; set; }
    public int MaxSendEmailsPerBatch { get; set; }
}
