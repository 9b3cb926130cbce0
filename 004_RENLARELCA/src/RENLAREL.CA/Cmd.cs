/*
 * Runs an external program without a window, captures its standard output and reports success only
 * when the exit code is zero, returning both in a CmdResult; any exception becomes a failed Status
 * and is also logged to the installer session.
 */
using System;
using System.Diagnostics;
using System.Text;
using Microsoft.Deployment.WindowsInstaller;
using RENLAREL.CA.Data;

namespace RENLAREL.CA {
    public static class Cmd {
        /// <summary>    Executes external command.</summary>
        public static CmdResult Execute(string fileName, string arguments, string workingDir, Session session) {
            CmdResult result = new CmdResult();
            try {
                // UseShellExecute must be false for RedirectStandardOutput to work.
                Process process = new Process {
                    StartInfo = new ProcessStartInfo {
                        FileName = fileName,
                        Arguments = arguments,
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WorkingDirectory = workingDir
                    }
                };
                process.Start();
                string line;
                StringBuilder sb = new StringBuilder();
                // Reading all output before WaitForExit keeps a child that fills the pipe buffer
                // from blocking, which would hang both processes.
                while ((line = process.StandardOutput.ReadLine()) != null)
                    sb.AppendLine(line);
                process.WaitForExit();
                bool isSuccess = process.ExitCode == 0;
                result.StandardOutput = sb.ToString();
                result.Status = isSuccess
                    ? new Status()
                    : new Status("CMD execution returned with ExitCode != 0");
                process.Close();
            } catch (Exception e) {
                string message = $"Cmd {fileName} failed with exception: {e.Message} ";
                // The result's StandardOutput keeps its initial value here.
                result.Status = new Status(message);
                SessionLogger.LogError(session, message);
            }

            return result;
        }
    }
}
