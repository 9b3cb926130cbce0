using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RENLAREL.Flexmonster.JsonConverters;

/// <summary>
/// Reads a value of a Flexmonster query either as a field name ("Price", summed) or as
/// {"field": {"uniqueName": "Price"}, "func": "sum"}; writes the second form.
/// </summary>
public class ValuesJsonConverter : JsonConverter<AggregationValue>
{
    public override AggregationValue ReadJson(JsonReader reader, Type objectType, AggregationValue existingValue,
        bool hasExistingValue, JsonSerializer serializer)
    {
        var token = JToken.Load(reader);
        switch (token.Type)
        {
            case JTokenType.Null:
                return null;
            case JTokenType.String:
                return new AggregationValue { UniqueName = token.Value<string>() };
            case JTokenType.Object:
                var value = new AggregationValue
                {
                    UniqueName = token["field"]?["uniqueName"]?.Value<string>() ?? token["uniqueName"]?.Value<string>()
                };
                if (token["func"]?.Value<string>() is { Length: > 0 } func)
                {
                    value.Func = func;
                }

                return value;
            default:
                throw new JsonSerializationException($"A query value can't be read from {token.Type}.");
        }
    }

    public override void WriteJson(JsonWriter writer, AggregationValue value, JsonSerializer serializer)
    {
        if (value == null)
        {
            writer.WriteNull();
            return;
        }

        new JObject
        {
            ["field"] = new JObject { ["uniqueName"] = value.UniqueName },
            ["func"] = value.Func
        }.WriteTo(writer);
    }
}
