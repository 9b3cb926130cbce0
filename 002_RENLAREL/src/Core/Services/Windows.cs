/*
 * Looks up, through WMI, the account that the configured Windows service runs under. It returns
 * null when no service name is set, when not running on Windows, or on any failure.
 */
using Microsoft.Extensions.Options;
using RENLAREL.Models.AppConfiguration;
using System;
using System.Management;

namespace RENLAREL.Services
{
    public class WindowsService : IWindowsService
    {
        private readonly AppConfiguration _appConfiguration;

        public WindowsService(IOptionsSnapshot<AppConfiguration> appConfiguration)
        {
            _appConfiguration = appConfiguration.Value;
        }

        public string GetWindowsServiceUser()
        {
            var serviceName = _appConfiguration?.CoreSettings?.ServiceName;
            if (string.IsNullOrEmpty(serviceName) || OperatingSystem.IsWindows() == false)
            {
                return null;
            }

            try
            {
                // The WMI path selects the Win32_Service instance whose Name key is the configured
                // service name.
                using (ManagementObject svc = new($"Win32_Service.Name='{serviceName}'"))
                {
                    // Get loads the instance's properties. If the service does not exist it
                    // throws, and the catch below returns null.
                    svc.Get();
                    string hostname = svc.ClassPath.Server;
                    string serviceUser = svc["startname"].ToString();
                    // A local account such as ".\svc" becomes "HOST\svc", using the server name
                    // from the object's class path.
                    return serviceUser.Replace(".\\", $"{hostname}\\");
                }
            }
            catch (Exception)
            {
                // Ignore and return null
                return null;
            }
        }
    }
}
