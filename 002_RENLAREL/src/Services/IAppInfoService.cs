/*
 * Declares read-only accessors for the app's host, domains, version, name and hosting.
 */
namespace RENLAREL.Services;

public interface IAppInfoService
{
    string GetAppHostName();
    string GetAppDomainName();
    string GetAppSettingsDomainName();
    string GetAppVersion();
    bool IsHostedOnAzure();
    string GetAppName();
}
