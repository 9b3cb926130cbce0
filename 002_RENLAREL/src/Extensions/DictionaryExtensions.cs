/*
 * Looks up a key and returns the value type's default when the key is absent.
 */
namespace RENLAREL.Extensions;

public static class DictionaryExtensions
{
    public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
    {
        dictionary.TryGetValue(key, out var value);
        return value;
    }
}
