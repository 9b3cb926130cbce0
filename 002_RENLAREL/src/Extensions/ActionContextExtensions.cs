using Newtonsoft.Json;
using RENLAREL.Models;

namespace RENLAREL.Extensions;

#pragma warning disable CS1591
public static class ActionContextExtensions
{
    /// <summary>
    /// This method is used to convert the ActionContext to a dictionary.
    /// This conversion is necessary for using the ActionContext on a RecurringJob.
    /// </summary>
    /// <param name="actionContext">The ActionContext</param>
    public static IDictionary<string, object> ToDictionary(this ActionContext actionContext)
    {
        // The JSON round-trip turns the properties into a flat key map and drops null-valued ones.
        // Nested objects come back as JSON tokens, and numbers come back as long or double.
        var actionContextAsJsonString = JsonConvert.SerializeObject(actionContext);
        return JsonConvert.DeserializeObject<Dictionary<string, object>>(actionContextAsJsonString)
                          .Where(kvp => kvp.Value != null)
                          .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
    }
}
