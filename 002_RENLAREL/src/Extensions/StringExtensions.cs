using System.Text.RegularExpressions;

namespace RENLAREL.Extensions;

#pragma warning disable CS1591
public static class StringExtensions
{
    private static readonly Regex SpecialCharactersRegex = new(@"[|;\/\\'""><\[\](){}!$&^@%:`´?§~+=.,€ #]");

    /// <summary>
    /// When a user creates a virtual instance on a Windows server, this name is used in the Windows registry.
    /// Note: Special characters are not allowed.
    /// </summary>
    /// <example>Illegal virtual instance names:<br/>
    /// <b>`name.something`</b> => Dots are used as path seperator in the registry<br/>
    /// <b>`name with space`</b> => this instance name is cut after the <b>`Space character`</b><br/>
    /// </example>
    /// <param name="value">The virtual instance name to be checked</param>
    /// <returns>A boolean value to indicate whether the virtual instance name contains special characters</returns>
    public static bool ContainsSpecialCharacters(this string value) => SpecialCharactersRegex.IsMatch(value);

    public static bool IsGreaterThanOrEqual(this string @string, string value)
    {
        // string.Compare uses current-culture ordering, not ordinal, and null sorts before any
        // string.
        return string.Compare(@string, value) >= 0;
    }

    public static string ObfuscateConnectionStringPassword(this string value)
    {
        // Masks each Password= or Pwd= value up to the next semicolon, ignoring case:
        // "Server=x;Password=abc" becomes "Server=x;Password=******".
        return Regex.Replace(value, @"((?:Password|Pwd)\s*=)[^;]+", "$1******", RegexOptions.IgnoreCase);
    }

    public static bool IsLessThanOrEqual(this string @string, string value)
    {
        return string.Compare(@string, value) <= 0;
    }
}
