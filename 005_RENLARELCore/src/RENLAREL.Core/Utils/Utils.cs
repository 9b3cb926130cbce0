/*
 * Collects static helpers for installer work: running a cmd command, replacing brand files,
 * normalizing and classifying an app URL, checking whether a directory is empty, and building the
 * default shared data folder for a service.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Net;
using System.IO;

namespace RENLAREL.Core.Utils
{
    public static class Utils
    {
        /// <summary>
        /// Execute a windows cmd based command using Process
        /// </summary>
        /// <param name="command">the command string</param>
        /// <param name="printProcessOutput">specify if the process output in the standard output should be written in the console screen</param>

        public static void ExecuteCmdCommand(string command, bool printProcessOutput = false)
        {
            // Errors are printed to the console and not thrown, so callers get no signal that a
            // command failed.
            try
            {
                // The /c switch makes cmd run the command and then exit, which lets WaitForExit
                // return.
                var processInfo = new ProcessStartInfo("cmd.exe", "/c " + command)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };

                // When printProcessOutput is false, the output is redirected but never read, and
                // the method only waits for the process to exit.
                var process = Process.Start(processInfo);

                if (printProcessOutput)
                {
                    process.OutputDataReceived += (object sender, DataReceivedEventArgs e) =>
                    {
                        // Passes every non-empty line except one that is exactly a single NUL
                        // character, and strips embedded NULs before printing.
                        if ((!string.IsNullOrEmpty(e.Data) || !string.IsNullOrWhiteSpace(e.Data)) && e.Data!="\0")
                        {
                            var data = e.Data;
                            if (data.Contains("\0"))
                            {
                                data = data.Replace("\0", "");
                            }
                            if (printProcessOutput) 
                                Console.WriteLine(data);
                        }

                    };
                    process.BeginOutputReadLine();

                    process.ErrorDataReceived += (object sender, DataReceivedEventArgs e) =>
                    {
                        if ((!string.IsNullOrEmpty(e.Data) || !string.IsNullOrWhiteSpace(e.Data)) && e.Data!="\0")
                        {
                            var data = e.Data;
                            if (data.Contains("\0"))
                            {
                                data = data.Replace("\0", "");
                            }
                            if (printProcessOutput) Console.WriteLine(data);
                        }
                    };
                    var error = string.Empty;
                    // Reads stderr synchronously to its end, so this blocks until the process
                    // closes its error stream and then prints the text in one block.
                    using (var errWriter = process.StandardError)
                    {
                        error = errWriter.ReadToEnd();
                    }
                    if (!string.IsNullOrEmpty(error) & printProcessOutput)
                    {
                        Console.WriteLine(error);
                    }
                }
                process.WaitForExit();
                process.Close();
            }
            catch (Exception ex)
            {
                var exceptionMessage = "Error executing command " + command + ":" + ex.Message;
                Console.WriteLine(exceptionMessage);
            }
        }

        /// <summary>
        /// Replaces a brand file within one directory by deleting the target and renaming the
        /// source onto it. It skips the swap when the source name is empty or equal to the target
        /// name (ordinal comparison), and File.Move throws if the source is missing.
        /// </summary>
        public static void ReplaceCompanyBrandFile(string brandFilesDirectory, string sourceFileName, string targetFileName)
        {
            if (!string.IsNullOrEmpty(sourceFileName) && !string.Equals(sourceFileName, targetFileName))
            {
                File.Delete(Path.Combine(brandFilesDirectory, targetFileName));
                File.Move(Path.Combine(brandFilesDirectory, sourceFileName), Path.Combine(brandFilesDirectory, targetFileName));
            }
        }

        /// <summary>
        /// Copies the source into the target folder under the target name and keeps the source
        /// file. It does nothing unless all four values are non-empty.
        /// </summary>
        public static void ReplaceCompanyBrandFile(string sourceFilePath, string sourceFileName, string targetFilePath, string targetFileName)
        {
            if (!string.IsNullOrEmpty(sourceFilePath) && !string.IsNullOrEmpty(sourceFileName) && 
                !string.IsNullOrEmpty(targetFilePath) && !string.IsNullOrEmpty(targetFileName))
            {
                File.Delete(Path.Combine(targetFilePath, targetFileName));
                File.Copy(Path.Combine(sourceFilePath, sourceFileName), Path.Combine(targetFilePath, targetFileName));
            }
        }

        public static Uri ParseRENLARELAppUrl(Uri appUrl)
        {
            if (appUrl.Host.Equals("0.0.0.0"))
                appUrl = new Uri($"{appUrl.Scheme}://127.0.0.1:{appUrl.Port}");
            return appUrl;
        }

        public static bool IsIPAddress(Uri appUrl)
        {
            return
                IPAddress.TryParse(appUrl.Host, out IPAddress? value);

        }

        /// <summary>
        /// Returns true when the path does not exist or has no files or subfolders, and stops at
        /// the first entry it finds.
        /// </summary>
        public static bool IsDirectoryNewOrEmpty(string path)
        {
            return
                !Directory.Exists(path) ||
                !Directory.EnumerateFileSystemEntries(path).Any();
        }

        /// <summary>
        /// Combines the machine-wide application data folder, a fixed vendor folder and the service
        /// name, for example C:\ProgramData\&lt;vendor&gt;\MyService on a typical Windows install.
        /// </summary>
        public static string GetDefaultProgramDataPath(string serviceName)
        {
            return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Zenrevex Software",
                    serviceName
                    );
        }
    }
}
