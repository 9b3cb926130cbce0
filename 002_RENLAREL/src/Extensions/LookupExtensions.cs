/*
 * Returns a key's grouped values, or an empty sequence when the lookup lacks the key.
 */
namespace RENLAREL.Extensions;

public static class LookupExtensions
{
    public static IEnumerable<TValue> Get<TKey, TValue>(this ILookup<TKey, TValue> lookup, TKey key)
    {
        return lookup.Contains(key)
             ? lookup[key]
             : Enumerable.Empty<TValue>();
    }
}
