using Newtonsoft.Json.Linq;

namespace RENLAREL.Helpers
{
    /// <summary>
    /// Checks on dynamic values (ExpandoObject, JSON objects, plain objects).
    /// </summary>
    public static class ExpandoObjectHelper
    {
        /// <summary>
        /// Whether <paramref name="obj"/> has a property called <paramref name="propertyName"/>.
        /// </summary>
        public static bool PropertyExist(object obj, string propertyName)
        {
            return obj switch
            {
                null => false,
                IDictionary<string, object> dictionary => dictionary.ContainsKey(propertyName),
                JObject jObject => jObject.ContainsKey(propertyName),
                _ => obj.GetType().GetProperty(propertyName) != null
            };
        }

        /// <summary>
        /// Whether <paramref name="value"/> is of a numeric type (also a numeric JSON value).
        /// </summary>
        public static bool IsNumeric(object value)
        {
            if (value is JValue jValue)
            {
                return jValue.Type is JTokenType.Integer or JTokenType.Float;
            }

            return value is sbyte or byte or short or ushort or int or uint or long or ulong
                or float or double or decimal;
        }
    }
}
