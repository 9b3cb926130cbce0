/*
 * Declares reading credentials as a NetworkCredential or as a DTO with a placeholder password, and
 * saving them, each keyed by a base environment variable key.
 */
using System.Net;
using RENLAREL.DTOs.AppConfiguration;

namespace RENLAREL.Services;

public interface ICredentialsService
{
    NetworkCredential GetCredentials(string credentialsBaseEnvVarKey);

    CredentialsDto GetCredentialsWithPlaceholderPassword(string credentialsBaseEnvVarKey);

    void SaveCredentials(CredentialsDto newCredentialsDto, string credentialsBaseEnvVarKey);
}
