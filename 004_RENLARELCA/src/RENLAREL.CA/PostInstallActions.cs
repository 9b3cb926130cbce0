/*
 * Runs the post-install steps of a Windows Installer custom action and rolls them back if one
 * fails. PostInstall loads the installer Settings once and passes them to each step in order: it
 * fills the ProgramData directory with settings, content and license files, replaces the web app's
 * brand images, adds an inbound firewall rule, registers an event log source, and creates and
 * starts the Windows service through sc.exe. Each step catches its own exceptions and reports
 * failure as false. PostInstall turns that false into an exception, logs it and calls
 * PostInstallRollback. Account lookup, group creation and user-existence helpers read the same
 * Settings through the WinNT directory provider or a PrincipalContext.
 */
using Microsoft.Deployment.WindowsInstaller;
using Newtonsoft.Json;
using RENLAREL.CA.Data;
using RENLAREL.Core.Theme;
using RENLAREL.Core.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using WindowsFirewallHelper;
using WindowsFirewallHelper.Addresses;

namespace RENLAREL.CA
{
    /// <summary>
    /// Custom action entry points and their helpers; all members are static and share no state
    /// apart from the log-marker constants.
    /// </summary>
    public class PostInstallActions
    {
        private const string failed = "Failed";
        private const string finished = "Finished";
        private const string started = "Started";

        [CustomAction]
        public static ActionResult PostInstall(Session session)
        {
            // Prefix for every log line from this action, so a run can be traced from Started to
            // Finished in the MSI log.
            string logPzrefix = nameof(PostInstall);
            ActionResult result = ActionResult.Success;
            try
            {
                session.Log(logPzrefix + ".Started");
                Settings settings = SettingsHelper.GetSettings();

                session.Log($"{logPzrefix} populating ProgramData directory");
                // The async method is waited on with .Result, because a custom action must return
                // synchronously. A false result is turned into an exception so that the catch
                // block below rolls back.
                if (!PopulateProgramDataDirectory(settings, session).Result) throw new Exception("Populating ProgramData directory failed!");

                session.Log($"{logPzrefix} replacing company brand files");
                bool success = SetWebAppLogoAndFavicon(settings, session);
                if (!success) throw new Exception("Replacing company brand files failed!");

                session.Log($"{logPzrefix} Creating firewall rule");
                success = CreateFirewallRule(settings, session);
                if (!success) throw new Exception("Creating firewall rule failed!");

                // The event log source must exist before the service can write to the Application
                // log under its own name. It is registered before the service is started.
                if (!EventLog.SourceExists(settings.ServiceName))
                {
                    session.Log("Creating event source: " + settings.ServiceName);
                    EventLog.CreateEventSource(settings.ServiceName, "");
                }

                success = CreateAndStartWindowsService(settings, session);
                if (!success) throw new Exception("Creating and start windows service failed!");
            }
            catch (Exception ex)
            {
                // Whatever step failed, the rollback runs from here. It undoes the ProgramData
                // folder and the service, but not the firewall rule, event source or brand files.
                SessionLogger.LogError(session, $"{logPzrefix}. Failed with exception ex: {ex.Message}");
                result = ActionResult.Failure;
                // The rollback's own ActionResult is ignored; this action reports Failure whatever
                // the rollback returns.
                PostInstallRollback(session);
            }
            finally
            {
                session.Log($"{logPzrefix}.Finished");
            }

            return result;
        }

        [CustomAction]
        public static ActionResult PostInstallRollback(Session session)
        {
            ActionResult result = ActionResult.Success;
            string logPzrefix = nameof(PostInstallRollback);
            try
            {
                // Settings are read again, independently of PostInstall, because this method is
                // also a custom action in its own right.
                session.Log(logPzrefix + ".Started");
                Settings settings = SettingsHelper.GetSettings();
                // Runs in this order: delete the ProgramData folder, stop the service if it runs,
                // then delete the service. An exception in an earlier call skips the later ones
                // and is only logged.
                PreUninstallActions.DeleteProgramDataFolder(settings, session);
                PreUninstallActions.StopServiceIfRunning(settings, session);
                PreUninstallActions.DeleteWindowsService(settings, session);
            }
            catch (Exception ex)
            {
                SessionLogger.LogError(session, $"{logPzrefix}. Failed with exception ex: {ex.Message}");
                result = ActionResult.Failure;
            }
            finally
            {
                session.Log($"{logPzrefix}.Finished");
            }

            return result;
        }

        /// <summary>
        /// Adds two local groups, named ServiceName plus "_Admins" and ServiceName plus "_Users",
        /// to this machine's WinNT directory. Success is set only after both commits succeed. If
        /// the second group fails, AdminsGroup is already set and committed while Success stays
        /// false.
        /// </summary>
        private static DirectoryEntryGroups CreateGroups(Settings settings, Session session)
        {
            DirectoryEntryGroups result = new DirectoryEntryGroups();
            try
            {
                using (DirectoryEntry directoryEntry = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer"))
                {
                    result.AdminsGroup = directoryEntry.Children.Add(settings.ServiceName + "_Admins", "group");
                    result.AdminsGroup.CommitChanges();

                    result.UsersGroup = directoryEntry.Children.Add(settings.ServiceName + "_Users", "group");
                    result.UsersGroup.CommitChanges();

                    result.Success = true;
                }
            }
            catch (Exception ex)
            {
                SessionLogger.LogError(session, "CreateGroup failed with exception: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Collects the port and host of every URL in Settings.Urls and puts them into one inbound
        /// Allow rule named after the service. The rule is enabled for the Domain, Private and
        /// Public profiles. Any exception, such as a malformed URL, is logged and returns false.
        /// </summary>
        private static bool CreateFirewallRule(Settings settings, Session session)
        {
            bool result = false;
            try
            {
                var ports = new List<ushort>();
                var ipAddresses = new List<string>();

                foreach (var url in settings.Urls)
                {
                    var uri = new Uri(url);
                    ports.Add((ushort)uri.Port);
                    ipAddresses.Add(uri.Host);
                }

                // Hosts that none of the three address parsers accept are dropped, so the rule may
                // end up with fewer addresses than there are URLs.
                var addresses = StringToAddresses(ipAddresses);

                // The rule is created with only the first port; if Urls is empty, FirstOrDefault
                // gives 0. The full port list replaces it two lines below.
                var rule = FirewallManager.Instance.CreatePortRule(
                                              FirewallManager.Instance.GetProfile().Type,
                                              settings.ServiceName, ports.FirstOrDefault());

                rule.LocalAddresses = addresses;
                rule.LocalPorts = ports.ToArray();
                rule.Direction = FirewallDirection.Inbound;
                rule.Action = FirewallAction.Allow;
                rule.IsEnable = true;
                rule.Scope = FirewallScope.All;
                rule.Profiles = FirewallProfiles.Domain
                                | FirewallProfiles.Private
                                | FirewallProfiles.Public;

                FirewallManager.Instance.Rules.Add(rule);
                result = true;
            }
            catch (Exception ex)
            {
                SessionLogger.LogError(session, "CreateFirewallRule failed with exception: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Converts each string to the first address type that parses, in this order: a single IP,
        /// then an IP range, then a network address. Strings that fail all three are skipped
        /// silently, and the input order is kept.
        /// </summary>
        private static IAddress[] StringToAddresses(List<string> addresses)
        {
            List<IAddress> result = new List<IAddress>();
            foreach (var address in addresses)
            {
                if (SingleIP.TryParse(address, out var ip))
                {
                    result.Add(ip);
                }
                else if (IPRange.TryParse(address, out var range))
                {
                    result.Add(range);
                }
                else if (NetworkAddress.TryParse(address, out var network))
                {
                    result.Add(network);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Logs whether the configured user already exists when the account type matches
        /// "LocalUser", then reports success. The only change it makes is to the log, and Success
        /// is false only when an exception is thrown.
        /// </summary>
        private static Result<UserPrincipal> CreateUser(string caName, Settings settings, Session session)
        {
            Result<UserPrincipal> result = new Result<UserPrincipal>();
            string logPzrefix = $"{caName}.{nameof(CreateUser)}";
            try
            {
                session.Log(logPzrefix + ".Started");
                if (settings.AccountType.Equals("LocalUser"))
                {
                    if (UserExists(settings.Username))
                    {
                        session.Log($"{logPzrefix} User {settings.Username} exists");
                    }
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                string errorMessage = logPzrefix + ".Failed with exception: " + ex.Message;
                result.Message = errorMessage;
                SessionLogger.LogError(session, errorMessage);
                result.Success = false;
            }
            finally
            {
                session.Log(logPzrefix + ".Finished");
            }

            return result;
        }

        /// <summary>
        /// Finds or creates the Windows account the service will run as and returns its
        /// DirectoryEntry. For account type None no case matches, so the result is left as
        /// constructed, without Data.
        /// </summary>
        private static Result<DirectoryEntry> GetUser(Settings settings, Session session)
        {
            Result<DirectoryEntry> result = new Result<DirectoryEntry>();
            try
            {
                ContextType contextType = ContextType.Domain;
                // None and LocalUser resolve against the local machine; every other account type
                // uses the domain.
                if (settings.AccountType == AccountType.None || settings.AccountType == AccountType.LocalUser)
                    contextType = ContextType.Machine;

                using (PrincipalContext pc = new PrincipalContext(contextType))
                {
                    DirectoryEntry principalw;
                    switch (settings.AccountType)
                    {
                        case AccountType.LocalUser:
                            using (DirectoryEntry localDirectory = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer"))
                            {
                                // Enumerates all local children and picks the entry whose schema
                                // class is "User" and whose name matches Username exactly.
                                principalw = localDirectory.Children.Cast<DirectoryEntry>().Where(x => x.SchemaClassName == "User" && x.Name == settings.Username).FirstOrDefault();
                                if (principalw == null)
                                {
                                    // The account is created only when the lookup finds none; an
                                    // existing account keeps its password and flags.
                                    principalw = localDirectory.Children.Add(settings.Username, "user");
                                    principalw.Invoke("SetPassword", new object[] { settings.Password });
                                    principalw.CommitChanges();

                                    //modifying user flags so that password never expires
                                    string userFlagsPropertyName = "UserFlags";
                                    // Reads the flags after the first commit so that the bits
                                    // below are OR-ed onto the values the account was created
                                    // with.
                                    int val = (int)principalw.Properties[userFlagsPropertyName].Value;
                                    principalw.Properties[userFlagsPropertyName].Value = val | 0x10000 | 0x40; //0x10000 dont expire; 0x40 password cannot be changed

                                    principalw.CommitChanges();
                                }

                                result.Success = true;
                                result.Data = principalw;
                            }
                            break;
                        case AccountType.ADManagedServiceAccount:
                            using (PrincipalContext domainPc = new PrincipalContext(ContextType.Domain))
                            {
                                using (UserPrincipal user = new UserPrincipal(domainPc))
                                {
                                    // The surrounding asterisks make this a wildcard match. Any
                                    // enabled account whose SAM name contains Username qualifies,
                                    // and the first hit wins. If nothing is found, Success stays
                                    // unset.
                                    user.SamAccountName = "*" + settings.Username + "*";
                                    user.Enabled = true;
                                    using (PrincipalSearcher ps = new PrincipalSearcher(user))
                                    {
                                        var principal = ps.FindAll().FirstOrDefault();
                                        if (principal != null)
                                        {
                                            principalw = (DirectoryEntry)principal.GetUnderlyingObject();
                                            result.Success = true;
                                            result.Data = principalw;
                                        }
                                    }
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                string errorMessage = "GetUser failed with exception: " + ex.Message;
                result.Message = errorMessage;
                SessionLogger.LogError(session, errorMessage);
                result.Success = false;
            }
            return result;
        }

        /// <summary>
        /// Looks the name up as a SAM account name in the local machine context only; domain
        /// accounts are not searched.
        /// </summary>
        private static bool UserExists(string username)
        {
            using (PrincipalContext pc = new PrincipalContext(ContextType.Machine))
            {
                var up = UserPrincipal.FindByIdentity(pc, IdentityType.SamAccountName, username);
                return up != null;
            }
        }

        /// <summary>
        /// Deletes and recreates the ProgramData directory, grants Username Modify rights on it and
        /// its contents, then writes the settings, skeleton, home page and license files. Any
        /// exception is logged and returns false, and the directory is left in whatever state it
        /// had reached.
        /// </summary>
        private static async Task<bool> PopulateProgramDataDirectory(Settings settings, Session session)
        {
            bool result = false;
            try
            {
                string programDataPath = settings.ProgramDataPath;

                // The recursive delete removes everything from a previous install, so every file
                // below is written into an empty directory.
                if (Directory.Exists(programDataPath))
                    Directory.Delete(programDataPath, true);
                Directory.CreateDirectory(programDataPath);

                Utils.ExecuteCmdCommand("call icacls \"" + programDataPath + "\" /grant \"" + settings.Username + ":M\"", false);
                Utils.ExecuteCmdCommand("call icacls \"" + programDataPath + "\\*\" /grant \"" + settings.Username + ":M\"", false);

                CreateServiceAppSettingsFile(programDataPath, settings);
                CreateWebAppSettingsFile(programDataPath, settings);
                CreateSharedSkeletonJobFile(programDataPath, settings);
                CreateHomePageFile(programDataPath, settings);

                var targetLicenseFilePath = Path.Combine(programDataPath, "RENLAREL.lic");
                // A license key takes precedence: the file is downloaded when a key is set, and
                // copied from LicenseFilePath only when there is no key. Neither case fails this
                // method, because both helpers only log their errors.
                if (!string.IsNullOrEmpty(settings.LicenseKey))
                    await DownloadLicenseFileToProgramDataPath(targetLicenseFilePath, settings, session);
                else if (!string.IsNullOrEmpty(settings.LicenseFilePath))
                    CopyLicenseFileToProgramDataPath(targetLicenseFilePath, settings, session);

                //permissions are granted again for the files created above (service start and install.log)
                Utils.ExecuteCmdCommand("call icacls \"" + programDataPath + "\" /grant \"" + settings.Username + ":M\"", false);
                Utils.ExecuteCmdCommand("call icacls \"" + programDataPath + "\\*\" /grant \"" + settings.Username + ":M\"", false);
                result = true;
            }
            catch (Exception ex)
            {
                SessionLogger.LogError(session, "Failed writing service/web.appconfig.json files with exception: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Decodes the service settings JSON, which Settings holds as Base64-encoded UTF-8 text. It
        /// writes that same text to ProgramData\service.appsettings.json and to appsettings.json in
        /// the installed service folder.
        /// </summary>
        private static void CreateServiceAppSettingsFile(string programDataPath, Settings settings)
        {
            var programDataSettingsFile = Path.Combine(programDataPath, "service.appsettings.json");

            var serviceJsonSettingsContent = Encoding.UTF8.GetString(Convert.FromBase64String(settings.ServiceAppconfigJson));
            File.WriteAllText(programDataSettingsFile, serviceJsonSettingsContent);

            // The variable is reused for the second target, which lies under the install
            // directory, not under ProgramData.
            programDataSettingsFile = Path.Combine(settings.BaseInstallDirId, "service", "appsettings.json");
            if (File.Exists(programDataSettingsFile))
                File.Delete(programDataSettingsFile);
            File.WriteAllText(programDataSettingsFile, serviceJsonSettingsContent);
        }

        /// <summary>
        /// Decodes the web settings JSON from Base64 and overlays the theme choices before writing
        /// appsettings.user.json. When no theme value is set, the decoded text is written
        /// unchanged, without parsing or reformatting.
        /// </summary>
        private static void CreateWebAppSettingsFile(string programDataPath, Settings settings)
        {
            var programDataSettingsFile = Path.Combine(programDataPath, "appsettings.user.json");
            var webJsonSettingsContent = Encoding.UTF8.GetString(Convert.FromBase64String(settings.WebAppconfigJson));

            //apply user selected theme
            Theme theme = settings.Theme;
            bool useThemeColor = !string.IsNullOrEmpty(theme.ThemeColor);
            bool userSidebarIcon = !string.IsNullOrEmpty(theme.SidebarUrl);
            // LoggingServiceEnabled counts as chosen whenever it has a value, so an explicit false
            // is also written into the settings.
            bool useLoggingService = theme?.LoggingServiceEnabled != null;
            bool useLoggingServiceUrl = !string.IsNullOrEmpty(theme.LoggingServiceUrl);

            bool hasSettingsToApply = (useThemeColor || userSidebarIcon || useLoggingService || useLoggingServiceUrl);
            if (hasSettingsToApply)
            {
                // The nested keys used below must already exist in the JSON. If a parent object
                // such as CoreSettings is missing, the indexer returns null and the assignment
                // throws, which makes PopulateProgramDataDirectory return false.
                dynamic deserializedWebJsonSettingsContent = JsonConvert.DeserializeObject(webJsonSettingsContent);
                if (useThemeColor)
                {
                    deserializedWebJsonSettingsContent["AppConfiguration"]["CoreSettings"]["ThemeColor"] = theme.ThemeColor;
                }

                if (userSidebarIcon)
                {
                    deserializedWebJsonSettingsContent["AppConfiguration"]["CoreSettings"]["SidebarUrl"] = theme.SidebarUrl;
                }

                if (useLoggingService)
                {
                    deserializedWebJsonSettingsContent["AppConfiguration"]["LoggingServiceOptions"]["Enabled"] = theme.LoggingServiceEnabled;
                }

                if (useLoggingServiceUrl)
                {
                    deserializedWebJsonSettingsContent["AppConfiguration"]["LoggingServiceOptions"]["LoggingServiceURL"] = theme.LoggingServiceUrl;
                }

                webJsonSettingsContent = JsonConvert.SerializeObject(deserializedWebJsonSettingsContent, Formatting.Indented);
            }

            File.WriteAllText(programDataSettingsFile, webJsonSettingsContent);
        }

        private static void CreateSharedSkeletonJobFile(string programDataPath, Settings settings)
        {
            // Because the combined path ends with a separator, GetDirectoryName only strips that
            // trailing separator. CreateDirectory then builds every missing level of
            // Shared\Repository\Integration.
            var sharedDir = Path.Combine(programDataPath, "Shared" + "\\Repository\\Integration\\");
            Directory.CreateDirectory(Path.GetDirectoryName(sharedDir));
            var skeletonDestination = Path.Combine(sharedDir, "Skeleton.kjb");

            // The skeleton text comes straight from Settings and overwrites any existing file.
            File.WriteAllText(skeletonDestination, settings.SkeletonFile);
        }

        private static void CreateHomePageFile(string programDataPath, Settings settings)
        {
            var destination = programDataPath;
            var file = Path.Combine(destination, "home-page.html");

            // Writes the home page HTML held in Settings as-is into the root of the ProgramData
            // directory.
            File.WriteAllText(file, settings.HomePageFile);
        }

        /// <summary>
        /// Validates the license key with one GET request and, only if that returns a success
        /// status, streams the license file to the target path. Failures are logged or silently
        /// ignored and never rethrown, so the install goes on without a license file.
        /// </summary>
        private static async Task DownloadLicenseFileToProgramDataPath(string targetLicenseFilePath, Settings settings, Session session)
        {
            // The |= adds TLS 1.1 and 1.2 to the protocols already enabled for the whole process,
            // without removing any.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            string licenseKey = settings.LicenseKey;
            if (string.IsNullOrEmpty(licenseKey))
            {
                SessionLogger.LogWarning(session, "Invalid LicenseKey: " + licenseKey);
                return;
            }

            try
            {
                var licenseFileValidateLink = "https://api.license-server.example/license/validate/" + licenseKey;
                var licenseFileDownloadLink = "https://api.license-server.example/license/download/" + licenseKey;

                using (System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient())
                {
                    var validateResponse = await httpClient.GetAsync(licenseFileValidateLink);
                    if (!validateResponse.IsSuccessStatusCode)
                    {
                        // A rejected key ends the download without any log entry.
                        return;
                    }
                    else
                    {
                        using (Stream stream = await httpClient.GetStreamAsync(licenseFileDownloadLink))
                        {
                            // CreateNew throws if the file already exists. The ProgramData
                            // directory has just been recreated, so the path is normally free.
                            using (FileStream fileStream = new FileStream(targetLicenseFilePath, FileMode.CreateNew))
                            {
                                await stream.CopyToAsync(fileStream);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SessionLogger.LogError(session, $"Failed to download license file under given key with exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Copies the license file named in Settings, overwriting any existing target. A missing
        /// source gives a warning and a copy error gives an error log entry; neither is reported to
        /// the caller.
        /// </summary>
        private static void CopyLicenseFileToProgramDataPath(string targetLicenseFilePath, Settings settings, Session session)
        {
            var sourceLicenseFilePath = settings.LicenseFilePath;
            if (string.IsNullOrEmpty(sourceLicenseFilePath) || !File.Exists(sourceLicenseFilePath))
            {
                SessionLogger.LogWarning(session, "Source license file could not be located under given path: " + sourceLicenseFilePath);
            }
            else
            {
                try
                {
                    File.Copy(sourceLicenseFilePath, targetLicenseFilePath, true);
                }
                catch (Exception ex)
                {
                    SessionLogger.LogError(session, "Failed to copy license file to program data directory with exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Replaces the web app's logo and favicon in the installed brand assets folder, but only
        /// for the images the theme supplies. Any exception from the replacement returns false.
        /// </summary>
        private static bool SetWebAppLogoAndFavicon(Settings settings, Session session)
        {
            try
            {
                Theme theme = settings.Theme;
                string webBrandDirPath = Path.Combine(settings.BaseInstallDirId, "web", "wwwroot\\OCTUI\\assets\\brand");

                if (!string.IsNullOrEmpty(theme.Logo))
                    Utils.ReplaceCompanyBrandFile(webBrandDirPath, theme.Logo, "renlarel-logo.png");

                if (!string.IsNullOrEmpty(theme.Favicon))
                    Utils.ReplaceCompanyBrandFile(webBrandDirPath, theme.Favicon, "favicon.ico");

                return true;
            }
            catch (Exception ex)
            {
                SessionLogger.LogError(session, "Failed to replace company brand files with exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Registers the service with sc.exe, grants its account the "Log on as a service" right,
        /// then starts it with sc.exe. It returns true only if both the create and the start calls
        /// succeed.
        /// </summary>
        private static bool CreateAndStartWindowsService(Settings settings, Session session)
        {
            session.Log("Creating service");
            var baseInstallDir = settings.BaseInstallDirId;
            var workingDirectory = Path.Combine(baseInstallDir, "service");
            var executablePath = Path.Combine(baseInstallDir, "service", "RENLAREL.WindowsService.exe");
            // sc.exe requires a space after each "=". The escaped quotes keep paths with spaces
            // intact. For example, with ServiceName "Svc" the arguments start as: create Svc
            // start= auto binpath= "\"C:\App\service\<exe>\"
            // --programDataPath=\"C:\ProgramData\Svc\"".
            StringBuilder sb = new StringBuilder($"create {settings.ServiceName} start= auto binpath= \"\\\"{executablePath}\\\" --programDataPath=\\\"{settings.ProgramDataPath}\\\"\" ");

            string accountName = string.Empty;
            // A double quote in the password is doubled so that it cannot end the quoted password
            // argument early.
            string servicePassword = settings.Password.Replace("\"", "\"\"");
            // For account type None no obj= argument is added, so sc.exe registers the service
            // under its default LocalSystem account, and accountName stays empty.
            switch (settings.AccountType)
            {
                case RENLAREL.CA.Data.AccountType.LocalUser:
                    accountName = settings.Username;
                    sb.Append($" obj= \".\\{accountName}\" password= \"{servicePassword}\"");
                    break;
                case RENLAREL.CA.Data.AccountType.ADManagedServiceAccount:
                    accountName = $"{settings.DomainName}\\{settings.Username}";
                    sb.Append($" obj= \"{accountName}\" password= \"{servicePassword}\"");
                    break;
            }

            var sc = "sc.exe";
            var result = Cmd.Execute(sc, sb.ToString(), workingDirectory, session);
            if (result.Status.Success)
            {
                // The logon right is granted only for an explicit account. A nonzero result
                // returns false while the service stays registered; PostInstall's rollback then
                // deletes it.
                if (!string.IsNullOrEmpty(accountName))
                {
                    session.Log("Adding account to \"Log on as a service\" local policy");
                    var setRightResult = Runtime.Advapi32.SetRight(accountName, Runtime.Advapi32.Privilege.SeServiceLogonRight, session);
                    if (setRightResult != 0) //if error
                        return false;
                }
                // The same builder is reused for the start command after being cleared.
                sb.Clear();
                sb = sb.Append($"start {settings.ServiceName}");
                session.Log("Starting service...");
                result = Cmd.Execute(sc, sb.ToString(), workingDirectory, session);
                if (result.Status.Success)
                {
                    session.Log("Service start status: " + result.StandardOutput);
                }
                else
                {
                    SessionLogger.LogError(session, result.StandardOutput ?? "");
                }
            }
            else
            {
                // The password is masked in the logged arguments, because the create command line
                // contains it in plain text.
                string loggedArguments = string.IsNullOrEmpty(servicePassword) ? sb.ToString() : sb.ToString().Replace(servicePassword, "***");
                SessionLogger.LogError(session, $"Could not register the RENLAREL service under given user.\nsc.exe was executed with following arguments: '{loggedArguments}'");
            }
            // After a successful create, this is the result of the start command; otherwise it is
            // the result of the create command.
            return result.Status.Success;
        }
    }
}
