using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Reflection;

namespace RENLAREL.Helpers.JsonResolvers;

/// <summary>
/// Serializes objects without the properties of the given names (e.g. to log a pipeline step without its raw JSON columns).
/// </summary>
public class IgnorePropertiesResolver : DefaultContractResolver
{
    private readonly HashSet<string> _ignoredProperties;

    public IgnorePropertiesResolver(IEnumerable<string> propertyNames)
    {
        _ignoredProperties = new HashSet<string>(propertyNames, StringComparer.Ordinal);
    }

    protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
    {
        var property = base.CreateProperty(member, memberSerialization);
        if (_ignoredProperties.Contains(member.Name))
        {
            property.Ignored = true;
        }

        return property;
    }
}
