using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RENLAREL.Models.Integration.StepDetails.EmailStepDetails;

/// <summary>
/// Reads an <see cref="IEmailStepAttachment"/> as the attachment type named by its AttachmentType.
/// </summary>
public class EmailStepAttachmentJsonConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) => objectType == typeof(IEmailStepAttachment);

    public override bool CanWrite => false;

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        JObject json = JObject.Load(reader);
        string attachmentType = json.GetValue(nameof(IEmailStepAttachment.AttachmentType), StringComparison.OrdinalIgnoreCase)?.ToString();
        Type type = attachmentType switch
        {
            "SqlScript" => typeof(SqlScriptAttachment),
            "RENLARELFile" => typeof(RENLARELFileAttachment),
            "CurrentPipelineLog" => typeof(CurrentPipelineLogAttachment),
            _ => throw new JsonSerializationException($"Unknown email attachment type '{attachmentType}'.")
        };

        return json.ToObject(type, serializer);
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }
}
