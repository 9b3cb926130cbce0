using Newtonsoft.Json;
using RENLAREL.Models.Integration.StepDetails;

namespace RENLAREL.Models.Integration.StepDetails.EmailStepDetails;

/// <summary>
/// Details of a step that sends an email with attachments.
/// </summary>
public class EmailStepDetails : IStepDetails
{
    public string StepTypeCode { get; set; }
    public string Subject { get; set; }
    public string Text { get; set; }
    public string[] To { get; set; } = Array.Empty<string>();

    [JsonProperty(ItemConverterType = typeof(EmailStepAttachmentJsonConverter))]
    public List<IEmailStepAttachment> Attachments { get; set; } = new();

    public EmailStepDetails()
    {
        this.StepTypeCode = "Email";
    }
}
