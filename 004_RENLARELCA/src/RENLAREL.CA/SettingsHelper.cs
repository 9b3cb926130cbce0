/*
 * Builds a Settings object for the custom actions. GetSettings(Session) decodes the RenlarelMsi
 * session property, a Base64 UTF-8 block of Key:Value lines. It then adds the install directory,
 * skeleton, home page and theme from other session properties. SaveSessionProperties writes that
 * object, plus the two config JSON strings, as JSON to a fixed file in the temp folder. The
 * parameterless GetSettings reads that file back, so code without a session can reach the same
 * values once the save action has run.
 */
using Microsoft.Deployment.WindowsInstaller;
using Newtonsoft.Json;
using RENLAREL.CA.Data;
using RENLAREL.Core.Theme;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RENLAREL.CA
{
    public class SettingsHelper
    {
        /// <summary>
        /// Save and load both combine this name with Path.GetTempPath(), so they must run as a user
        /// with the same temp folder.
        /// </summary>
        const string RENLARELSessionPropertiesFileName = "RENLARELSessionProperties";

        /// <summary>
        /// Installer entry point; any exception is logged and returns Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult SaveSessionProperties(Session session)
        {
            ActionResult actionResult = ActionResult.Success;
            string methodName = "SaveSessionProperties";
            try
            {
                session.Log(methodName + ".Started");
                var tempPath = Path.Combine(Path.GetTempPath(), RENLARELSessionPropertiesFileName);

                // GetSettings already fills BaseInstallDirId, SkeletonFile, HomePageFile and Theme
                // from the same properties. The two config JSON strings are set only here.
                var settings = GetSettings(session);
                settings.ServiceAppconfigJson = session["ServiceAppconfigJson"];
                settings.WebAppconfigJson = session["WebAppconfigJson"];
                settings.BaseInstallDirId = session["BaseInstallDirId"];
                settings.SkeletonFile = session["Skeleton"];
                settings.HomePageFile = session["HomePageFile"];
                settings.Theme = ExtractThemeFromSession(session);

                //delete file first if existing
                if (File.Exists(tempPath))
                    File.Delete(tempPath);

                using (Stream stream = new FileStream(tempPath, FileMode.Create))
                using (var writer = new StreamWriter(stream))
                {
                    // Uses default Json.NET serialization, so every public property, including the
                    // nested Theme, goes into the file.
                    writer.Write(JsonConvert.SerializeObject(settings));
                }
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
        /// Decodes from Base64, then from UTF-8, splits on Environment.NewLine and switches on the
        /// text before the first colon. Unknown keys are ignored. A repeated key overwrites string
        /// fields but appends again to Urls and Administrators.
        /// </summary>
        public static Settings GetSettings(Session session)
        {
            var settings = new Settings();

            // Invalid Base64 in the property throws FormatException here, which the calling action
            // turns into Failure.
            var propertyNames = Encoding.UTF8.GetString(Convert.FromBase64String(session["RenlarelMsi"]));

            var properties = propertyNames.Split(new[] { Environment.NewLine }, StringSplitOptions.None);

            foreach (var prop in properties)
            {
                var kvp = prop.Split(':');
                switch (kvp[0])
                {
                    case "ApplicationName":
                        settings.ApplicationName = prop.Replace("ApplicationName:", "");
                        break;
                    case "ServiceName":
                        settings.ServiceName = prop.Replace("ServiceName:", "");
                        break;
                    case "ServiceAccountDomainName":
                        settings.DomainName = prop.Replace("ServiceAccountDomainName:", "");
                        break;
                    case "ServiceAccountUsername":
                        settings.Username = prop.Replace("ServiceAccountUsername:", "");
                        break;
                    case "ServiceAccountPassword":
                        settings.Password = prop.Replace("ServiceAccountPassword:", "");
                        break;
                    case "ServiceAccountType":
                        // Reads kvp[1] through Enum.Parse, so the value must be a member name
                        // (case-sensitive) or a number; anything else throws.
                        settings.AccountType = (AccountType)Enum.Parse(typeof(AccountType), kvp[1]);
                        break;
                    case "LicenseKey":
                        settings.LicenseKey = prop.Replace("LicenseKey:", "");
                        break;
                    case "LicenseFilePath":
                        settings.LicenseFilePath = prop.Replace("LicenseFilePath:", "");
                        break;
                    case "ProgramDataPath":
                        settings.ProgramDataPath = prop.Replace("ProgramDataPath:", "");
                        break;
                    case "Urls":
                        var str = prop.Replace("Urls:", "");
                        var strUrls = str.Split(',');
                        // Comma-separated, so "a,b" adds two entries. Nothing is trimmed, so a
                        // space after a comma stays in the next URL.
                        settings.Urls.AddRange(strUrls);
                        break;
                    case "Administrators":
                        // Reads kvp[1], so a value is cut at its first colon. "Administrators:A,B"
                        // adds "A" and "B".
                        var strAdmins = kvp[1].Split(',');
                        settings.Administrators.AddRange(strAdmins);
                        break;
                }
            }

            settings.BaseInstallDirId = session["BaseInstallDirId"];
            settings.SkeletonFile = session["Skeleton"];
            settings.HomePageFile = session["HomePageFile"];
            settings.Theme = ExtractThemeFromSession(session);

            return settings;
        }

        /// <summary>
        /// Reads the temp file written by SaveSessionProperties and throws if that file does not
        /// exist for this user's temp folder.
        /// </summary>
        public static Settings GetSettings()
        {
            Settings settings;
            var tempPath = Path.Combine(Path.GetTempPath(), RENLARELSessionPropertiesFileName);
            using (Stream stream = new FileStream(tempPath, FileMode.Open))
            using (var reader = new StreamReader(stream))
            {
                settings = JsonConvert.DeserializeObject<Settings>(reader.ReadToEnd());
            }
            return settings;     
        }

        /// <summary>
        /// Theme has only a parameterized constructor, so Json.NET binds the JSON properties to its
        /// parameters by name.
        /// </summary>
        private static Theme ExtractThemeFromSession(Session session)
        {
            return JsonConvert.DeserializeObject<Theme>(session["Theme"]);
        }
    }
}
