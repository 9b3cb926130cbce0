/*
 * Runs an external program as an ITask on a pool thread. It logs each stdout line as information
 * and each stderr line as an error, and collects both into one string. A zero exit code yields a
 * successful Status, and any other code yields a failed Status carrying the collected output. If
 * starting or waiting throws, the result is a failed Status with the exception serialized as JSON.
 */
using Microsoft.Extensions.Logging;
using RENLAREL.Core.Data;
using RENLAREL.Core.Extensions;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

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
            // The whole run happens inside Task.Run, so the caller's thread is not blocked while
            // the process runs.
            return System.Threading.Tasks.Task.Run(() =>
            {
                var taskName = "CmdTask";
                Status result;
                try
                {
                    // Output lines are concatenated without separators, so lines "a" and "b"
                    // become "ab" in a failure message.
                    string prcoessOutputMessage = "";
                    var proc = new Process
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
                    // The handlers are attached after Start, but events are raised only once
                    // BeginOutputReadLine and BeginErrorReadLine are called, so no lines are lost.
                    proc.Start();
                    proc.OutputDataReceived += (object sender, DataReceivedEventArgs e) =>
                    {
                        // Any non-empty line passes this check except one that is exactly a single
                        // NUL character, and NUL characters inside a line are removed.
                        if ((!string.IsNullOrEmpty(e.Data) || !string.IsNullOrWhiteSpace(e.Data)) && e.Data != "\0")
                        {
                            var data = e.Data;
                            if (data.Contains("\0"))
                            {
                                data = data.Replace("\0", "");
                            }                            
                            prcoessOutputMessage += data;
                            logger.LogInformation(data);
                        }

                    };
                    proc.BeginOutputReadLine();

                    proc.ErrorDataReceived += (object sender, DataReceivedEventArgs e) =>
                    {
                        if ((!string.IsNullOrEmpty(e.Data) || !string.IsNullOrWhiteSpace(e.Data)) && e.Data != "\0")
                        {
                            var data = e.Data;
                            if (data.Contains("\0"))
                            {
                                data = data.Replace("\0", "");
                            }                            
                            prcoessOutputMessage += data;
                            logger.LogError(data);
                        }
                    };
                    proc.BeginErrorReadLine();
                    // The parameterless WaitForExit also waits for the asynchronous output
                    // handlers to drain, so the collected message is complete before the exit code
                    // is read.
                    proc.WaitForExit();
                    if (proc.ExitCode == 0)
                        result = new Status();
                    else
                        result = new Status(prcoessOutputMessage);
                    proc.Close();
                }
                catch (Exception e)
                {
                    // This path covers failures such as a missing executable or an invalid working
                    // directory, which make Start throw.
                    result=new Status(taskName + " failed with exception: " + e.ToJson());
                }
                return result;
            });
        }
        public void Dispose()
        {

        }
    }
}
