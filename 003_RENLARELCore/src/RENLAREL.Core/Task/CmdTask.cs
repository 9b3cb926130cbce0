/*
 * Runs an external program on a thread-pool task with no window, logging each stdout line as
 * information and each stderr line as an error. Both streams are appended to one string that
 * becomes the failure message when the exit code is nonzero, while exit code zero yields a success
 * Status. An exception while starting or running becomes a failed Status holding the exception as
 * JSON, so these errors come back as a value rather than as a faulted task.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RENLAREL.Core.Data;
using RENLAREL.Core.Extensions;

namespace RENLAREL.Core.Task
{
    public class CmdTask : ITask, IDisposable
    {
        private readonly string fileName;
        private readonly string arguments;
        private readonly string workingDir;
        public CmdTask(string fileName, string arguments, string workingDir)
        {
            this.fileName = fileName;
            this.arguments = arguments;
            this.workingDir = workingDir;
        }

        public System.Threading.Tasks.Task<Status> ExecuteAsync(ILogger logger)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                Status status;
                string name = "CmdTask";

                try
                {
                    string prcoessOutputMessage = "";
                    Process proc = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = fileName,
                            Arguments = arguments,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            WorkingDirectory = workingDir
                        }
                    };
                    proc.Start();

                    proc.OutputDataReceived += new DataReceivedEventHandler((object sender, DataReceivedEventArgs e) =>
                    {
                        // A null line, which ends the stream, an empty line and a line that is
                        // exactly one NUL are skipped; NUL characters inside other lines are
                        // removed before logging.
                        if ((!String.IsNullOrEmpty(e.Data) || !String.IsNullOrWhiteSpace(e.Data)) && e.Data != "\0")
                        {
                            string? data = e.Data;
                            if (data!.Contains("\0"))
                            {
                                data = data.Replace("\0", "");
                            }
                            prcoessOutputMessage += data;
                            logger.LogInformation(data);
                        }
                    });
                    proc.BeginOutputReadLine();

                    proc.ErrorDataReceived += new DataReceivedEventHandler((object sender, DataReceivedEventArgs e) =>
                    {
                        if ((!String.IsNullOrEmpty(e.Data) || !String.IsNullOrWhiteSpace(e.Data)) && e.Data != "\0")
                        {
                            string? data = e.Data;
                            if (data!.Contains("\0"))
                            {
                                data = data.Replace("\0", "");
                            }
                            prcoessOutputMessage += data;
                            logger.LogError(data);
                        }
                    });
                    proc.BeginErrorReadLine();

                    // WaitForExit without a timeout also waits for the asynchronous readers to
                    // reach end of stream, so the collected message is complete before ExitCode is
                    // read.
                    proc.WaitForExit();

                    // For example, exit code 1 with stderr "denied" gives a Status with Success
                    // false and Message "denied"; exit code 0 gives Success true and drops the
                    // captured text.
                    status = proc.ExitCode == 0 ? new Status() : new Status(prcoessOutputMessage);
                    proc.Close();
                }
                catch (Exception ex)
                {
                    status = new Status(name + " failed with exception: " + ex.ToJson());
                }
                return status;
            });
        }

        /// <summary>
        /// Holds nothing to release; the Process is closed inside ExecuteAsync.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
