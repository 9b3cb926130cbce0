/*
 * Checks names for Azure container resources against one shared rule: 1 to 63 characters of
 * lowercase letters, digits and hyphens, starting and ending with a letter or digit. Each public
 * check calls the same private method, and GetErrorMessage words that rule for a given field.
 */
using System.Text.RegularExpressions;

namespace RENLAREL.Validators.Azure;

public static partial class AzureResourceNameValidator
{
    private const int MinLength = 1;
    private const int MaxLength = 63;
    private static readonly Regex NameRegex = AzureResourceNameRegex();

    public static bool IsValidContainerName(string? name)
    {
        return IsValidAzureResourceName(name);
    }

    public static bool IsValidContainerGroupName(string? name)
    {
        return IsValidAzureResourceName(name);
    }

    public static bool IsValidVolumeName(string? name)
    {
        return IsValidAzureResourceName(name);
    }

    public static bool IsValidShareName(string? name)
    {
        return IsValidAzureResourceName(name);
    }

    public static string GetErrorMessage(string fieldName)
    {
        return $"'{fieldName}' must be between {MinLength}-{MaxLength} characters " +
               "and may only contain lowercase letters, numbers, or hyphens. " +
               "The name must start and end with a letter or number.";
    }

    private static bool IsValidAzureResourceName(string? name)
    {
        // Null, empty or blank names fail first; for example "web-1" passes, while "web-" and
        // "Web1" fail the regex.
        return !string.IsNullOrWhiteSpace(name) &&
               name.Length >= MinLength &&
               name.Length <= MaxLength &&
               NameRegex.IsMatch(name);
    }

    [GeneratedRegex(@"^[a-z0-9]([-a-z0-9]*[a-z0-9])?$", RegexOptions.Compiled)]
    private static partial Regex AzureResourceNameRegex();
}
