/*
 * Runs an external program without a window and passes each non-empty line of its standard output
 * to OutputMessageHandler, while standard error is read in the background. Any text on standard
 * error becomes a RenlarelException, whatever the exit code would have been. Cancellation, or any
 * failure, kills the process before the error is rethrown. Otherwise the exit code is returned.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using RENLAREL.Exceptions;
using Serilog;

namespace RENLAREL.Services;

public class SystemProcessService : ISystemProcessService
{
  /// <summary>
  /// This callback is optional; when it is null, output lines are still read and then dropped. Each
  /// call is awaited before the next line is read, so a slow handler slows how fast the output is
  /// consumed.
  /// </summary>
  public Func<string, Task> OutputMessageHandler { get; set; }

  public async Task<int> RunProcess(string fileName, string arguments, CancellationToken cancellationToken)
  {
    using Process process = new()
    {
      EnableRaisingEvents = true,
      StartInfo = new ProcessStartInfo(fileName, arguments)
      {
        CreateNoWindow = true,
        UseShellExecute = false,
        RedirectStandardError = true,
        RedirectStandardOutput = true,
        StandardOutputEncoding = System.Text.Encoding.UTF8,
        StandardErrorEncoding = System.Text.Encoding.UTF8
      }
    };

    try
    {
      // If the token is already cancelled, Register runs StopProcess at once, before Start.
      // HasExited then throws InvalidOperationException, which StopProcess logs and ignores; the
      // reads below then throw on the cancelled token.
      cancellationToken.Register(() => StopProcess(process, fileName));

      process.Start();

      // Standard error is read while the stdout loop runs, because reading the two pipes one after
      // the other can block once the child fills the stderr buffer.
      var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);

      using var outputReader = process.StandardOutput;

      while (!outputReader.EndOfStream)
      {
        cancellationToken.ThrowIfCancellationRequested();

        string line = await outputReader.ReadLineAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        if (OutputMessageHandler != null && !string.IsNullOrEmpty(line))
        {
          await OutputMessageHandler.Invoke(line);
        }
      }

      using (var errorReader = process.StandardError)
      {
        cancellationToken.ThrowIfCancellationRequested();
        string error = await errorTask;

        // Even a warning written to stderr fails the run. The exception is logged here and then
        // logged again by the catch below before it is rethrown.
        if (!string.IsNullOrEmpty(error))
        {
          Log.Error("Error during process execution: {Error}", error);
          throw new RenlarelException(error);
        }
      }

      await process.WaitForExitAsync(cancellationToken);
    }
    catch (Exception ex)
    {
      StopProcess(process, fileName);
      Log.Error(ex, "Error during process execution");
      throw;
    }

    return process.ExitCode;
  }

  /// <summary>
  /// Kill throws InvalidOperationException when no process was ever started, or when the process
  /// exits between the check and the call. That case only produces a warning.
  /// </summary>
  private static void StopProcess(Process process, string fileName)
  {
    try
    {
      if (process is { HasExited: false })
      {
        process.Kill();
      }
    }
    catch (InvalidOperationException e)
    {
      Log.Warning(e, "Cannot kill process '{0}'", fileName);
    }
  }
}
