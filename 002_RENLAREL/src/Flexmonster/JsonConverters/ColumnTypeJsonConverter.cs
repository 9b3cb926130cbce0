using Newtonsoft.Json;

namespace RENLAREL.Flexmonster.JsonConverters;

/// <summary>
/// Writes and reads <see cref="ColumnType"/> as the lower-case names Flexmonster uses ("string", "number", "date", "datetime", "time").
/// </summary>
public class ColumnTypeJsonConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        return (Nullable.GetUnderlyingType(objectType) ?? objectType) == typeof(ColumnType);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        string name = reader.Value?.ToString()?.Replace(" ", string.Empty) ?? string.Empty;
        if (Enum.TryParse(name, true, out ColumnType columnType))
        {
            return columnType;
        }

        throw new JsonSerializationException($"Unknown column type '{reader.Value}'.");
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        writer.WriteValue(value?.ToString()?.ToLowerInvariant());
    }
}
