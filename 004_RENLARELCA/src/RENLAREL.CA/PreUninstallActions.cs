/*
 * Windows Installer custom actions that run before uninstall. PreUninstall reads the settings from
 * the session and then, in order, deletes the Windows service with sc.exe, removes the HTTP URL
 * reservation and certificate binding for the first configured URL, and removes the firewall rule
 * named after the service. It then asks whether to delete the ProgramData folder and deletes the
 * desktop shortcut. StopServiceIfRunningAction is a separate entry point that only stops the
 * service. Helpers log and swallow most failures, so only an exception escaping into an entry
 * point makes it return Failure.
 */
using System;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;
using RENLAREL.CA.Data;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json;
using RENLAREL.Core.Utils;

namespace RENLAREL.CA
{
    public class PreUninstallActions
    {
        /// <summary>
        /// A helper's false or failed result does not stop the next step. Only an exception aborts
        /// the remaining steps and makes the action return Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult PreUninstall(Session session)
        {
            string methodName = "PreUninstall";
            ActionResult actionResult = ActionResult.Success;
            try
            {
                session.Log(methodName + ".Started");
                var settings = SettingsHelper.GetSettings(session);

                session.Log(methodName + " deleting service");
                // The result is not consulted; the steps below run whatever sc delete returned.
                var deletionServiceResult = DeleteWindowsService(settings, session);

                session.Log(methodName + " deleting url-related reservations (uri, port, sslcert)");
                // Only the first URL is cleaned up. First() throws on an empty list, which lands
                // in the catch below and yields Failure.
                NetshHelper.DeleteURLReservations(new Uri(settings.Urls.First()));

                session.Log(methodName + " deleting firewall rule");
                DeleteFirewallRule(settings, session);

                session.Log(methodName + " delete program data folder");
                // Blocks on a Yes/No prompt. Anything but an explicit Yes, including a failed
                // prompt, keeps the folder.
                var deleteProgramData = ShowDeleteProgramDataDialog(settings, session);
                if (deleteProgramData)
                    DeleteProgramDataFolder(settings, session);
                session.Log(methodName + " deleting shortcut on desktop");
                DeleteDesktopShortcut(settings, session);
            }
            catch (Exception ex)
            {
                SessionLogger.LogError(session, methodName + ". Failed with exception ex: " + ex.Message);
                actionResult = ActionResult.Failure;
            }
            finally
            {
                session.Log(methodName + ".Finished");
            }
            return actionResult;
        }

        /// <summary>
        /// Separate installer entry point that only stops the service and passes on
        /// StopServiceIfRunning's result. A failure to read the settings also gives Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult StopServiceIfRunningAction(Session session)
        {
            string methodName = "PreUninstall";
            ActionResult actionResult = ActionResult.Success;
            try
            {
                var settings = SettingsHelper.GetSettings(session);
                actionResult = StopServiceIfRunning(settings, session);
            }
            catch (Exception ex)
            {
                SessionLogger.LogError(session, methodName + ". Failed with exception ex: " + ex.Message);
                actionResult = ActionResult.Failure;
            }
            finally
            {
                session.Log(methodName + ".Finished");
            }
            return actionResult;
        }

        /// <summary>
        /// Issues sc stop without checking the service state or the command's outcome. An already
        /// stopped or missing service still gives Success unless the call throws.
        /// </summary>
        public static ActionResult StopServiceIfRunning(Settings settings, Session session)
        {
            string methodName = "StopServiceIfRunning";
            ActionResult actionResult = ActionResult.Success;
            try
            {
                session.Log(methodName + ".Started");

                ExecuteServiceControlManagerCommand($"stop {settings.ServiceName}", session);
            }
            catch (Exception ex)
            {
                SessionLogger.LogError(session, methodName + ". Failed with exception ex: " + ex.Message);
                actionResult = ActionResult.Failure;
            }
            finally
            {
                session.Log(methodName + ".Finished");
            }
            return actionResult;
        }


        /// <summary>
        /// Shows a Windows Installer message box by OR-ing the Yes/No button and question icon
        /// values into the message type.
        /// </summary>
        public static bool ShowDeleteProgramDataDialog(Settings settings, Session session)
        {
            session.Log("Begin ShowDeleteProgramDataDialog.");
            var deletionMessage = new Record();
            deletionMessage[0] = $"Do you want to delete the content of the ProgramData folder that belongs to {settings.ServiceName}?";
            // Starting at Error means that an exception from session.Message leaves the answer as
            // not Yes.
            var dr = MessageResult.Error;
            try
            {
                dr = session.Message(InstallMessage.Warning | (InstallMessage)MessageButtons.YesNo | (InstallMessage)MessageIcon.Question, deletionMessage);
            }
            catch (Exception ex)
            {
                SessionLogger.LogError(session, String.Format("Error in message window: {0}", ex.Message));
            }
            session.Log("Finish ShowDeleteProgramDataDialog.");
            return dr == MessageResult.Yes;
        }

        /// <summary>
        /// Recursively deletes settings.ProgramDataPath. A missing folder is skipped. A failed
        /// delete, such as one hitting a locked file, is only logged and may leave part of the tree
        /// behind.
        /// </summary>
        public static void DeleteProgramDataFolder(Settings settings, Session session)
        {
            var programDataPath = settings.ProgramDataPath;
            if (Directory.Exists(programDataPath))
            {
                try
                {
                    Directory.Delete(programDataPath, true);
                }
                catch (Exception ex)
                {
                    SessionLogger.LogError(session, String.Format("Error when deleting program data directory: {0}", ex.Message));
                }
            }
        }

        private static bool DeleteFirewallRule(Settings settings, Session session)
        {
            var success = false;

            try
            {
                // Matching uses ordinal, case-sensitive string equality, and only the first
                // matching rule is removed even if several share the name.
                var rule = WindowsFirewallHelper.FirewallManager
                                                .Instance
                                                .Rules
                                                .Where(x => x.Name == settings.ServiceName)
                                                .FirstOrDefault();
                if(rule != null) WindowsFirewallHelper.FirewallManager.Instance.Rules.Remove(rule);
            }
            catch (Exception ex)
            {
                SessionLogger.LogError(session, "DeleteFirewallRule failed with exception: " + ex.Message);
            }

            return success;
        }

        public static bool DeleteWindowsService(Settings settings, Session session)
        {
            var deleteCmdResult = ExecuteServiceControlManagerCommand($"delete {settings.ServiceName}", session);
            return deleteCmdResult.Status.Success;
        }

        /// <summary>
        /// Builds the shortcut name on the desktop of the user running the action. For example,
        /// ApplicationName App and ServiceName Svc give "App (Svc).lnk".
        /// </summary>
        private static void DeleteDesktopShortcut(Settings settings, Session session)
        {
            var desktopFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

            var shortcutFileName = $"{settings.ApplicationName} ({settings.ServiceName})";
            var fullShortcutPath = Path.Combine(desktopFolderPath, shortcutFileName + ".lnk");
            if (File.Exists(fullShortcutPath))
            {
                try
                {
                    File.Delete(fullShortcutPath);
                }
                catch (Exception ex)
                {
                    SessionLogger.LogError(session, "DeleteDesktopShortcut failed with exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs sc.exe with the given arguments through Cmd.Execute, using the temp folder as the
        /// working directory.
        /// </summary>
        private static CmdResult ExecuteServiceControlManagerCommand(string args, Session session)
        {
            string exePath = "sc.exe";

            return Cmd.Execute(exePath, args, Path.GetTempPath(), session);
        }
    }
}
