/*
 * Reads an I18n entry as JSON text and deserializes it into the requested type, matching property
 * names case-insensitively.
 */
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace RENLAREL.Core.Extensions
{
    public static class I18nExtensions
    {
        static JsonSerializerOptions jsonSerializeOptions = new JsonSerializerOptions()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNameCaseInsensitive = true,
        };
        public static T? GetDeserializeJson<T>(this II18n i18n, string key, ILogger? logger = null)
        {
            T? returnValue = default(T);

            try
            {
                // GetCallingAssembly here yields the assembly that called this extension method,
                // which decides whose resources I18n searches.
                returnValue = JsonSerializer.Deserialize<T>(i18n.Get(Assembly.GetCallingAssembly(), key), jsonSerializeOptions);
            }
            catch (Exception ex)
            {
                // Any failure returns default(T); it is logged only when a logger was passed.
                if (logger is null) 
                    return returnValue;

                logger.LogError("Problem on I18N resource deserializing, exception: " + ex.ToJson());
            }
            
            return returnValue;
        }
    }
}
