/*
 * Runs a PowerShell script as a separate process for a pipeline step, but only when the core
 * settings enable it. StartStep maps the configured version to an executable and probes it with a
 * trivial command. ExecutePowerShellScript then builds a command line from either a script path on
 * the server or inline script text written to a temporary .ps1 file. Step parameters become named
 * arguments, and values starting with "$" are resolved from the pipeline's global parameters;
 * every argument is quoted by the Windows command-line rules. Process output is forwarded to the
 * step log, and the exit code decides between "Success" and "Error".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Models.Parameters;
using RENLAREL.Models.AppConfiguration;
using Microsoft.Extensions.Options;
using RENLAREL.Exceptions;
using Serilog;

namespace RENLAREL.Services.Integration.Pipelines
{
    public class PowerShellScriptProcessService : PipelineStepServiceBase<PowerShellScriptStepDetails>
    {
        private readonly ISystemProcessService _systemProcessService;
        private readonly IUserPreferenceService _userPreferenceService;
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// Read once at construction; a null settings snapshot counts as disabled.
        /// </summary>
        private readonly bool _isPowerShellScriptProcessEnabled;

        /// <summary>
        /// A step parameter value that starts with this prefix refers to a global parameter by its
        /// ID.
        /// </summary>
        private const string ParameterValuePrefix = "$";

        public PowerShellScriptProcessService(
            IPipelineLogService pipelineLogService, 
            ISystemProcessService systemProcessService, 
            IPipelineStepLogService pipelineStepLogService, 
            IUserPreferenceService userPreferenceService,
            IOptionsSnapshot<CoreSettings> coreSettings,
            IFileSystem fileSystem) 
            : base(pipelineLogService, pipelineStepLogService, userPreferenceService)
        {
            _systemProcessService = systemProcessService;
            _userPreferenceService = userPreferenceService;
            _fileSystem = fileSystem;
            _isPowerShellScriptProcessEnabled = coreSettings?.Value.PowershellEnabled ?? false;
        }

        public override async Task<PipelineExecutionResult> StartStep(PipelineStep step, ConnectionCredentials connectionCredentials, string executionID, CancellationTokenSource cancellationTokenSource)
        {
            // The check comes before the base call, so a disabled setting rejects the step before
            // anything else runs.
            if (!_isPowerShellScriptProcessEnabled)
            {
                throw new RenlarelException("Powershell step execution has been disabled by the administrators");
            }

            var executionStepResult = await base.StartStep(step, connectionCredentials, executionID, cancellationTokenSource);

            // The version string chooses the executable, and the probe must not throw before the
            // script is run.
            var powerShellHandler = GetPowerShellHandler(_stepDetails.PowershellVersion);
            await VerifyPowerShellInstallation(_stepDetails, powerShellHandler);

            executionStepResult.ExecutionStatus = await ExecutePowerShellScript(_connectionCredentials, _stepDetails, powerShellHandler);

            return executionStepResult;
        }

        /// <summary>
        /// Only an exception counts as failure here, and it is turned into an installation hint; a
        /// process that starts but exits nonzero just yields false.
        /// </summary>
        private async Task<bool> VerifyPowerShellInstallation(PowerShellScriptStepDetails stepDetails, string powerShellHandler)
        {
            try
            {
                // The linked source lets the step's cancellation end the probe, and the using
                // declaration disposes it when the method exits.
                using var linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_cancellationTokenSource.Token);
                var result = await _systemProcessService.RunProcess(powerShellHandler, "-Command \"Get-Date\"", linkedCancellationTokenSource.Token);
                return result == 0;
            }
            catch (Exception)
            {
                var baseMessage = "Error during PowerShell script execution.\n";
                throw new RenlarelException($"{baseMessage}Make sure that PowerShell version {stepDetails.PowershellVersion} is installed. If you want to install the latest version of PowerShell please go to https://aka.ms/powershell-release?tag=stable \nPlease restart the RENLAREL service after you installed the correct powershell version!");
            }
        }

        private async Task<string> ExecutePowerShellScript(ConnectionCredentials connectionCredentials, PowerShellScriptStepDetails stepDetails, string powerShellHandler)
        {
            var globalParameters = await _userPreferenceService.GetPipelineGlobalParameters(connectionCredentials);
            var parameters = GetParameters(stepDetails, globalParameters);
            string tempFile = null;
            string arguments;

            // A server path is passed directly; any other source is treated as inline script text.
            if (stepDetails.PowershellScriptSource == PowershellScriptSource.ServerFileSystem)
            {
                if (string.IsNullOrWhiteSpace(stepDetails.PathOfScriptFile))
                {
                    const string errorMessage = "Path of script file was not specified.";
                    Log.Error(errorMessage, "Error during PowerShell script execution:");
                    throw new RenlarelException(errorMessage);
                }

                arguments = "-File " + QuoteArgument(stepDetails.PathOfScriptFile, true) + " " + parameters;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(stepDetails.PowershellScriptContent))
                {
                    const string errorMessage = "The Powershell script is empty.";
                    Log.Error(errorMessage, "Error during PowerShell script execution:");
                    throw new RenlarelException(errorMessage);
                }

                // A new GUID file name in the temp folder gives each run its own script file,
                // which DeletePowershellTempFile removes after the run.
                tempFile = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.ps1");
                await _fileSystem.File.WriteAllTextAsync(tempFile, stepDetails.PowershellScriptContent);
                arguments = "-File " + QuoteArgument(tempFile, true) + " " + parameters;
            }

            // The handler is set on the shared process service just before the script runs, so
            // each output message from the script becomes an INFO entry in the step log.
            _systemProcessService.OutputMessageHandler = async message =>
            {
                await PostPipelineStepLog(message, PipelineStepLogLevel.INFO);
            };

            await ThrowIfCancellationRequested();

            var exitCode = await _systemProcessService.RunProcess(powerShellHandler, arguments, _cancellationTokenSource.Token);

            DeletePowershellTempFile(stepDetails, tempFile);

            await ThrowIfCancellationRequested();

            // Only exit code 0 counts as success; any other code yields "Error" rather than an
            // exception.
            return exitCode == 0 ? "Success" : "Error";
        }

        /// <summary>
        /// Any version string not listed here, including null, falls back to powershell.exe.
        /// </summary>
        private static string GetPowerShellHandler(string powershellVersion)
        {
            return powershellVersion switch
            {
                "5.1 - 64bit" => @"powershell.exe",
                "6+ (Core) - 64bit" => @"pwsh",
                "5.1 - 32bit" => @"C:\Windows\SysWOW64\WindowsPowerShell\v1.0\powershell.exe",
                "6 (Core) - 32bit" => @"C:\Program Files (x86)\PowerShell\6\pwsh.exe",
                "7 (Core) - 32bit" => @"C:\Program Files (x86)\PowerShell\7\pwsh.exe",
                _ => "powershell.exe"
            };
        }

        /// <summary>
        /// Each parameter becomes "-Name value", joined with spaces: Name Count, Type numeric and
        /// an empty Value give -Count 0, while Name Path and Value C:\my data give -Path "C:\my
        /// data".
        /// </summary>
        private static string GetParameters(PowerShellScriptStepDetails stepDetails, IEnumerable<Parameter> globalParameters)
        {
            return string.Join(' ', stepDetails.Parameters.Select(parameter => $"{QuoteArgument("-" + parameter.Name, false)} {GetParameterValue(parameter, globalParameters)}"));
        }

        private static string GetParameterValue(StepDetailsParameter parameter, IEnumerable<Parameter> globalParameters)
        {
            string userValue = null;
            // A value such as $Root matches the global parameter whose ParameterID is exactly
            // Root, and the first active value of that parameter replaces the step's own value.
            if (parameter.Value != null && parameter.Value.StartsWith(ParameterValuePrefix, StringComparison.OrdinalIgnoreCase))
            {
                var globalParameter = globalParameters?.FirstOrDefault(x => ParameterValuePrefix + x?.ParameterID == parameter.Value);
                userValue = Convert.ToString(globalParameter?.Values?.FirstOrDefault(x => x.Active)?.Value);
            }

            var value = GetValue(parameter, userValue);
            // Only numeric values may go unquoted, and only when they are non-empty and contain no
            // whitespace or quotes; every other type is always quoted.
            return QuoteArgument(value, parameter.Type != "numeric");
        }

        /// <summary>
        /// Applies the Windows argument rules: backslashes are doubled only before a quote or the
        /// closing quote, and each embedded quote gets one more backslash. For example, a\"b
        /// becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
        /// </summary>
        private static string QuoteArgument(string value, bool alwaysQuote)
        {
            value ??= string.Empty;
            // Null becomes empty, and an empty value is always quoted as "" so that it still
            // counts as one argument.
            if (!alwaysQuote && value.Length > 0 && !value.Any(c => char.IsWhiteSpace(c) || c == '"'))
            {
                return value;
            }

            var builder = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in value)
            {
                // Backslashes are held back until the next character shows whether they precede a
                // quote.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                builder.Append(c);
            }

            // Trailing backslashes are doubled so that the closing quote is not escaped.
            builder.Append('\\', backslashes * 2).Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// A resolved global value takes precedence even over the numeric default; otherwise an
        /// empty numeric value becomes 0.
        /// </summary>
        private static string GetValue(StepDetailsParameter parameter, string customValue = null)
        {
            if (customValue != null)
            {
                return customValue;
            }

            return parameter.Type == "numeric" && string.IsNullOrEmpty(parameter.Value) ? "0" : parameter.Value;
        }

        private void DeletePowershellTempFile(PowerShellScriptStepDetails stepDetails, string tempFile)
        {
            // Only inline scripts leave a temp file, so other sources, a missing path and an
            // already absent file return early.
            if (stepDetails.PowershellScriptSource != PowershellScriptSource.CustomScript || string.IsNullOrEmpty(tempFile) ||
                !File.Exists(tempFile))
            {
                return;
            }

            try
            {
                _fileSystem.File.Delete(tempFile);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when deleting the Powershell temp file of the {StepName} Powershell script step. Path: {TempFile}", _step.StepName, tempFile);
            }
        }
    }
}
