/*
 * Reads a translated value and deserializes it into a typed object. When deserialization fails it
 * logs the error, if a logger is given, and returns default instead of throwing.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace RENLAREL.Core.Extensions
{
    public static class I18nExtensions
    {
        /// <summary>
        /// Null properties are skipped on write, and property names match case-insensitively, which
        /// fits the lower-cased keys that I18n.Get returns.
        /// </summary>
        private static JsonSerializerOptions jsonSerializeOptions = new JsonSerializerOptions()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNameCaseInsensitive = true
        };

        public static T GetDeserializeJson<T>(this II18n i18n, string key, ILogger logger=null)
        {            
            T result = default;
            try
            {
                // GetCallingAssembly resolves to the assembly that called this extension, so the
                // key is looked up under the caller's resources and not this library's.
                result = JsonSerializer.Deserialize<T>(i18n.Get(Assembly.GetCallingAssembly(), key),jsonSerializeOptions);
            }
            catch (Exception e)
            {
                if (logger!=null)
                    logger.LogError("Problem on I18N resource deserializing, exception: "+e.ToJson());
            }
            return result;
        }
    }
}
