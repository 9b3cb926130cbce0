/*
 * Turns a shell-style wildcard into an anchored regular expression.
 */
using System.Text.RegularExpressions;

namespace RENLAREL.Services;

public class UtilsService(
        ) : IUtilsService
{
    public string ConvertWildCardToRegex(string value)
    {
        // Escaping first makes other characters literal. For example, "a*.txt" becomes
        // "^a.*\.txt$".
        return "^" + Regex.Escape(value).
        Replace("\\?", ".").
        Replace("\\*", ".*") + "$";
    }
}
