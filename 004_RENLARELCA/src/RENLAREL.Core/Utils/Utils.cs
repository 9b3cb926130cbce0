/*
 * Shared helpers for running a command through cmd.exe, swapping branding files, normalizing and
 * classifying application URLs, and locating the ProgramData folder. ExecuteCmdCommand is the
 * route NetshHelper uses for every netsh call. It waits for the process to finish, reports errors
 * only to the console and returns nothing to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

namespace RENLAREL.Core.Utils
{
    public static class Utils
    {
        #region Cmd methods

        /// <summary>
        /// Starts "cmd.exe /c command" with no window and with output and error redirected. When
        /// printProcessOutput is false, the redirected streams are not read and the method just
        /// waits for exit.
        /// </summary>
        public static void ExecuteCmdCommand(string command, bool printProcessOutput = false)
        {
            try
            {
                var processInfo = new ProcessStartInfo("cmd.exe", "/c " + command)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };
                var process = Process.Start(processInfo);
                if (printProcessOutput)
                {

                    // Output lines arrive on a pool thread. Null, empty and lone-NUL lines are
                    // skipped, and embedded NUL characters are removed before printing.
                    process.OutputDataReceived += (object sender, DataReceivedEventArgs e) =>
                    {
                        if ((!String.IsNullOrEmpty(e.Data) || !String.IsNullOrWhiteSpace(e.Data)) && e.Data != ((char)0).ToString())
                        {
                            var data = e.Data;
                            if (data.Contains(((char)0).ToString()))
                            {
                                data = data.Replace(((char)0).ToString(), "");
                            }
                            if (printProcessOutput) Console.WriteLine(data);
                        }
                    };
                    process.BeginOutputReadLine();
                    process.ErrorDataReceived += (object sender, DataReceivedEventArgs e) =>
                    {
                        if ((!String.IsNullOrEmpty(e.Data) || !String.IsNullOrWhiteSpace(e.Data)) && e.Data != ((char)0).ToString())
                        {
                            var data = e.Data;
                            if (data.Contains(((char)0).ToString()))
                            {
                                data = data.Replace(((char)0).ToString(), "");
                            }
                            if (printProcessOutput) Console.WriteLine(data);
                        }
                    };

                    string result;
                    // Reads standard error synchronously to its end, which waits until the process
                    // closes that stream, then prints it as one block.
                    using (StreamReader reader = process.StandardError)
                    {
                        result = reader.ReadToEnd();
                    }
                    // The non-short-circuit & evaluates both sides; since both are plain bools,
                    // the result equals that of &&.
                    if (!String.IsNullOrEmpty(result) & printProcessOutput)
                    {
                        Console.WriteLine(result);
                    }
                }
                // WaitForExit runs in both modes; Close then releases the process object without
                // ending the process.
                process.WaitForExit();
                process.Close();
            }
            catch (Exception ex)
            {
                // Errors, such as cmd.exe failing to start, are printed and swallowed, so callers
                // get no signal.
                string errMsg = "Error executing command " + command + ":" + ex.Message;
                Console.WriteLine(errMsg);
            }
        }

        #endregion


        /// <summary>
        /// Renames sourceFileName to targetFileName within one directory, replacing the target.
        /// Nothing happens when the source is null or empty or equals the target (ordinal compare).
        /// A missing target file is not an error, but a missing source makes File.Move throw.
        /// </summary>
        public static void ReplaceCompanyBrandFile(string brandFilesDirectory, string sourceFileName, string targetFileName)
        {
            if (!String.IsNullOrEmpty(sourceFileName) && !string.Equals(sourceFileName, targetFileName))
            {
                File.Delete(Path.Combine(brandFilesDirectory, targetFileName));
                File.Move(Path.Combine(brandFilesDirectory, sourceFileName), Path.Combine(brandFilesDirectory, targetFileName));
            }
        }

        /// <summary>
        /// Copy variant across directories. It runs only when all four arguments are non-empty,
        /// deletes the target, then copies, leaving the source in place.
        /// </summary>
        public static void ReplaceCompanyBrandFile(string sourceFilePath, string sourceFileName, string targetFilePath, string targetFileName)
        {
            if (!String.IsNullOrEmpty(sourceFilePath) && !String.IsNullOrEmpty(sourceFileName) && !String.IsNullOrEmpty(targetFilePath) && !String.IsNullOrEmpty(targetFileName))
            {
                File.Delete(Path.Combine(targetFilePath, targetFileName));
                File.Copy(Path.Combine(sourceFilePath, sourceFileName), Path.Combine(targetFilePath, targetFileName));
            }
        }

        /// <summary>
        /// The given URL can use 0.0.0.0 as host but we only need 127.0.0.1 to check or stop the product
        /// </summary>
        /// <param name="appUrl"></param>
        public static Uri ParseRENLARELAppUrl(Uri appUrl)
        {
            if (appUrl.Host.Equals("0.0.0.0"))
                appUrl = new Uri(string.Format("{0}://127.0.0.1:{1}", appUrl.Scheme, appUrl.Port));

            return appUrl;
        }


        public static bool IsIPAddress(Uri appUrl)
        {
            return IPAddress.TryParse(appUrl.Host, out _);
        }

        public static bool IsDirectoryNewOrEmpty(string path)
        {
            // True when the path is missing or has no files or subfolders. A file at that path
            // counts as new, since Directory.Exists is false for files.
            return !Directory.Exists(path) || !Directory.EnumerateFileSystemEntries(path).Any();
        }

        public static string GetDefaultProgramDataPath(string serviceName)
        {
            // Joins the machine-wide application data folder, a fixed vendor folder and
            // serviceName.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Zenrevex Software", serviceName);
        }
    }
}
