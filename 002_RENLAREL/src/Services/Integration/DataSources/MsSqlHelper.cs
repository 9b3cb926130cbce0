using Microsoft.Win32;
using Serilog;

namespace RENLAREL.Services.Integration.DataSources;

/// <summary>
/// Finds the SQL Server instances installed on this machine.
/// </summary>
public static class MsSqlHelper
{
    private const string InstanceNamesKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";
    private const string DefaultInstanceName = "MSSQLSERVER";

    /// <summary>
    /// Names of the local SQL Server instances as used in a connection string ("MACHINE" for the default instance,
    /// "MACHINE\NAME" for a named one); empty where the Windows registry does not exist; null if reading failed.
    /// </summary>
    public static IReadOnlyCollection<string> ListLocalSqlInstances()
    {
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<string>();
        }

        try
        {
            var instances = new List<string>();
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = baseKey.OpenSubKey(InstanceNamesKey);
                if (key == null)
                {
                    continue;
                }

                instances.AddRange(key.GetValueNames().Select(name => name.Equals(DefaultInstanceName, StringComparison.OrdinalIgnoreCase)
                    ? Environment.MachineName
                    : $@"{Environment.MachineName}\{name}"));
            }

            return instances.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error when reading the local SQL Server instances from the registry");
            return null;
        }
    }
}
