/*
 * Static helpers for the installer that run a cmd command, swap brand files, normalize and
 * classify app URLs, check whether a directory is unused and build a service's default ProgramData
 * folder. Command runs never pass an exception to the caller; it is printed to the console
 * instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

namespace RENLAREL.Core.Utils
{
    public static class Utils
    {
        /// <summary>
        /// Runs the command through cmd /c and blocks until it exits; the exit code is not
        /// returned.
        /// </summary>
        public static void ExecuteCmdCommand(string command, bool printProcessOutput = false)
        {
            try
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo("cmd.exe", $"/c {command}")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                };
                
                var process = Process.Start(processStartInfo);

                // Streams are read only when printing is requested; stdout lines arrive through
                // the event handler, and standard error is read to its end below.
                if (printProcessOutput)
                {
                    process!.OutputDataReceived += new DataReceivedEventHandler((object sender, DataReceivedEventArgs e) =>
                    {
                        if ((!String.IsNullOrEmpty(e.Data) || !String.IsNullOrWhiteSpace(e.Data)) && e.Data != "\0")
                        {
                            string? data = e.Data;
                            if (data!.Contains("\0"))
                            {
                                data = data.Replace("\0", "");
                            }
                            if(printProcessOutput)
                                Console.WriteLine(data);
    
                        }
                    });
                    process.BeginOutputReadLine();
                    process.ErrorDataReceived += new DataReceivedEventHandler((object sender, DataReceivedEventArgs e) =>
                    {
                        if ((!String.IsNullOrEmpty(e.Data) || !String.IsNullOrWhiteSpace(e.Data)) && e.Data != "\0")
                        {
                            string? data = e.Data;
                            if (data!.Contains("\0"))
                            {
                                data = data.Replace("\0", "");
                            }
                            if (printProcessOutput)
                                Console.WriteLine(data);
                        }
                    });

                    // ReadToEnd blocks until the process closes its error stream, then the whole
                    // text is printed once.
                    using (StreamReader sr = process.StandardError)
                    {
                        var output = sr.ReadToEnd();

                        // The non-short-circuit & evaluates both sides and gives the same result
                        // as &&.
                        if (!String.IsNullOrEmpty(output) & printProcessOutput)
                        {
                            Console.WriteLine(output);
                        }
                    }
                }


                process!.WaitForExit();
                process.Close();
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed after printing, so callers such as the netsh helpers go
                // on to their next command.
                string msg = "Error executing command " + command + ":" + ex.Message;
                Console.WriteLine(msg);
            }
        }

        /// <summary>
        /// Renames the source file to the target name inside one directory, deleting any existing
        /// target first; nothing happens when the source name is empty or equals the target.
        /// </summary>
        public static void ReplaceCompanyBrandFile(string brandFilesDirectory, string sourceFileName, string targetFileName)
        {
            if (!String.IsNullOrEmpty(sourceFileName) && !String.Equals(sourceFileName, targetFileName))
            {
                File.Delete(Path.Combine(brandFilesDirectory, targetFileName));
                File.Move(Path.Combine(brandFilesDirectory, sourceFileName), Path.Combine(brandFilesDirectory, targetFileName));
            }
        }

        /// <summary>
        /// Copies rather than moves, so the source file stays; if any of the four arguments is
        /// empty, nothing is done.
        /// </summary>
        public static void ReplaceCompanyBrandFile(string sourceFilePath, string sourceFileName, string targetFilePath, string targetFileName)
        {
            if (!String.IsNullOrEmpty(sourceFilePath) &&
                !String.IsNullOrEmpty(sourceFileName) &&
                !String.IsNullOrEmpty(targetFilePath) &&
                !String.IsNullOrEmpty(targetFileName))
            {
                File.Delete(Path.Combine(targetFilePath, targetFileName));
                File.Copy(Path.Combine(sourceFilePath, sourceFileName), Path.Combine(targetFilePath, targetFileName));
            }
        }

        /// <summary>
        /// Replace apphost with local(127.0.0.1) in order to provide IIS-Express functionality
        /// IIS-Express does not provide all IP addresses on this machine to be accessible by 
        /// external network entities. It only provides port access listening over the 127.0.0.1 address.
        /// </summary>
        /// <param name="appUrl">Apps url to be runned under IIS</param>
        /// <returns>New uri</returns>
        public static Uri ParseRENLARELAppUrl(Uri appUrl)
        {
            if (appUrl.Host.Equals("0.0.0.0"))
                appUrl = new Uri($"{appUrl.Scheme}://127.0.0.1:{appUrl.Port}");

            return appUrl;
        }

        public static bool IsIPAddress(Uri appUrl)
        {
            return IPAddress.TryParse(appUrl.Host, out IPAddress _);
        }

        public static bool IsDirectoryNewOrEmpty(string path)
        {
            // True when the path does not exist, names a file rather than a directory, or is a
            // directory with no files or subdirectories.
            return !Directory.Exists(path) || !Directory.EnumerateFileSystemEntries(path).Any();
        }

        public static string GetDefaultProgramDataPath(string serviceName)
        {
            // Joins the common application data folder, a fixed vendor folder name and the service
            // name.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenrevex Software",  serviceName);
        }
    }
}
