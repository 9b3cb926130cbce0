using System.Net;
using RENLAREL.DTOs.AppConfiguration;

namespace RENLAREL.Services;

/// <summary>
/// Keeps credentials (e.g. of the proxy) in environment variables "{key}_USERNAME" and "{key}_PASSWORD":
/// those of the machine on Windows, those of the process elsewhere (where the machine's are not writable).
/// </summary>
public class CredentialsService : ICredentialsService
{
    /// <summary>
    /// Sent to the client instead of a stored password; saving it back keeps the stored password.
    /// </summary>
    public const string PlaceholderPassword = "********";

    private static EnvironmentVariableTarget Target =>
        OperatingSystem.IsWindows() ? EnvironmentVariableTarget.Machine : EnvironmentVariableTarget.Process;

    public NetworkCredential GetCredentials(string credentialsBaseEnvVarKey)
    {
        return new NetworkCredential(
            Environment.GetEnvironmentVariable(UserNameKey(credentialsBaseEnvVarKey), Target),
            Environment.GetEnvironmentVariable(PasswordKey(credentialsBaseEnvVarKey), Target));
    }

    public CredentialsDto GetCredentialsWithPlaceholderPassword(string credentialsBaseEnvVarKey)
    {
        var credentials = GetCredentials(credentialsBaseEnvVarKey);

        return new CredentialsDto
        {
            UserName = credentials.UserName,
            Password = string.IsNullOrEmpty(credentials.Password) ? string.Empty : PlaceholderPassword
        };
    }

    public void SaveCredentials(CredentialsDto newCredentialsDto, string credentialsBaseEnvVarKey)
    {
        Environment.SetEnvironmentVariable(UserNameKey(credentialsBaseEnvVarKey), newCredentialsDto.UserName, Target);

        if (newCredentialsDto.Password != PlaceholderPassword)
        {
            Environment.SetEnvironmentVariable(PasswordKey(credentialsBaseEnvVarKey), newCredentialsDto.Password, Target);
        }
    }

    private static string UserNameKey(string baseKey) => $"{baseKey}_USERNAME";

    private static string PasswordKey(string baseKey) => $"{baseKey}_PASSWORD";
}
