using Newtonsoft.Json;

namespace RENLAREL.Models.Emails;

/// <summary>
/// An email queued for sending (system.spGET_Emails / spPOST_Email).
/// </summary>
public class Email
{
    public string EmailID { get; set; }
    public string EmailSubject { get; set; }
    public string EmailText { get; set; }

    /// <summary>
    /// Recipients, separated by ';'.
    /// </summary>
    public string EmailRecipients { get; set; }

    /// <summary>
    /// IDs of the uploaded attachment files, separated by ';'.
    /// </summary>
    public string EmailAttachments { get; set; }
    public string EmailStatusCODE { get; set; }
    public string SourceTypeCODE { get; set; }
    public string SourceID { get; set; }
    public DateTime? CreationDate { get; set; }
    public DateTime? PostDate { get; set; }

    [JsonIgnore]
    public string[] EmailRecipientsArray
    {
        get => Split(this.EmailRecipients);
        set => this.EmailRecipients = Join(value);
    }

    [JsonIgnore]
    public string[] EmailAttachmentsArray
    {
        get => Split(this.EmailAttachments);
        set => this.EmailAttachments = Join(value);
    }

    [JsonIgnore]
    public EmailStatus EmailStatus
    {
        get => Enum.TryParse(this.EmailStatusCODE, true, out EmailStatus status) ? status : EmailStatus.Pending;
        set => this.EmailStatusCODE = value.ToString();
    }

    [JsonIgnore]
    public EmailSources SourceType
    {
        get => Enum.TryParse(this.SourceTypeCODE, true, out EmailSources source) ? source : default;
        set => this.SourceTypeCODE = value.ToString();
    }

    private static string[] Split(string value)
    {
        return string.IsNullOrEmpty(value)
            ? Array.Empty<string>()
            : value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static string Join(string[] values)
    {
        return values == null ? string.Empty : string.Join(";", values);
    }
}
