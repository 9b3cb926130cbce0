using System.Collections;

namespace RENLAREL.Helpers;

/// <summary>
/// Contains helper methods for accessing the environment.
/// </summary>
public static class EnvironmentHelper 
{
    public static string ExpandSystemEnvironmentVariables(string name)
    {
        // I couldn't find a way around the Microsoft.Extensions.Configuration handling variable expansion, so this is a workaround.
        // https://stackoverflow.com/questions/58877706/azureapp-settings-doesnt-work-with-linux-docker
        // https://github.com/dotnet/aspnetcore/issues/25601

        // Get environment variables directly from the system, not instance
        IDictionary environmentVariables = Environment.GetEnvironmentVariables(OperatingSystem.IsWindows() ? EnvironmentVariableTarget.Machine : EnvironmentVariableTarget.Process);

        // Replace each system environment key in original name
        foreach (DictionaryEntry environmentVariable in environmentVariables)
        {
            name = name.Replace($"%{environmentVariable.Key}%", environmentVariable.Value!.ToString());
        }

        return name;
    }
}
