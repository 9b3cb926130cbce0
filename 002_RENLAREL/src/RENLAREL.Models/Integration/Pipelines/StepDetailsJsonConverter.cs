using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Models.Integration.StepDetails.ContainerStepDetails;
using RENLAREL.Models.Integration.StepDetails.DatevImportStepDetails;
using RENLAREL.Models.Integration.StepDetails.EmailStepDetails;
using RENLAREL.Models.Integration.StepDetails.Etl;
using RENLAREL.Models.Integration.StepDetails.FileImportStepDetails;

namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// Reads <see cref="IStepDetails"/> as the details type named by its StepTypeCode (unknown codes give <see cref="NotSupportedStepDetails"/>).
/// </summary>
public class StepDetailsJsonConverter : JsonConverter
{
    private static readonly Dictionary<string, Type> StepDetailsTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["EtlSql"] = typeof(EtlSqlStepDetails),
        ["EtlPentaho"] = typeof(EtlPentahoStepDetails),
        ["EtlDatev"] = typeof(EtlDatevStepDetails),
        ["DatevFileProcess"] = typeof(DatevFileProcessStepDetails),
        ["SqlDataTransfer"] = typeof(SqlDataTransferStepDetails),
        ["FileImport"] = typeof(FileImportStepDetails),
        ["DatevImport"] = typeof(DatevImportStepDetails),
        ["Sap"] = typeof(SapStepDetails),
        ["Agent"] = typeof(AgentStepDetails),
        ["SqlExecution"] = typeof(SqlExecutionStepDetails),
        ["Procedure"] = typeof(ProcedureStepDetails),
        ["Powerload"] = typeof(PowerloadStepDetails),
        ["PentahoJob"] = typeof(PentahoJobStepDetails),
        ["PowerShellScript"] = typeof(PowerShellScriptStepDetails),
        ["Email"] = typeof(EmailStepDetails),
        ["Container"] = typeof(ContainerStepDetails),
        ["PlanningObjectImport"] = typeof(PlanningObjectImportStepDetails),
    };

    /// <summary>
    /// Reads step details from their JSON form.
    /// </summary>
    public static IStepDetails Deserialize(string json)
    {
        return ToStepDetails(JObject.Parse(json), JsonSerializer.CreateDefault());
    }

    public override bool CanConvert(Type objectType) => objectType == typeof(IStepDetails);

    public override bool CanWrite => false;

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        return ToStepDetails(JObject.Load(reader), serializer);
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }

    private static IStepDetails ToStepDetails(JObject json, JsonSerializer serializer)
    {
        string stepTypeCode = json.GetValue(nameof(IStepDetails.StepTypeCode), StringComparison.OrdinalIgnoreCase)?.ToString();
        if (stepTypeCode == null || !StepDetailsTypes.TryGetValue(stepTypeCode, out Type type))
        {
            return new NotSupportedStepDetails { StepTypeCode = stepTypeCode };
        }

        return (IStepDetails)json.ToObject(type, serializer);
    }
}
