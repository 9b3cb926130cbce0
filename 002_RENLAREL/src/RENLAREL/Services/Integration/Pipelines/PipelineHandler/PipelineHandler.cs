using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.Integration.Pipelines;
using Serilog;

namespace RENLAREL.Services.Integration.Pipelines.PipelineHandler
{
    /// <summary>
    /// The pipeline run queue: runs each queued pipeline (one run per pipeline at a time) step by step,
    /// dispatching every step by its type code to its <see cref="IProcessService"/>, and stops running pipelines.
    /// The queue is shared by all instances of the process.
    /// </summary>
    public class PipelineHandler : IPipelineHandler
    {
        private static readonly object QueueLock = new();
        private static readonly List<TaskSettings> Queue = new();
        private static readonly Dictionary<string, CancellationTokenSource> Running = new();

        private readonly IServiceProvider _serviceProvider;
        private readonly IOptions<CoreSettings> _coreSettings;
        private readonly Func<string, IProcessService> _processDelegate;

        public PipelineHandler(IServiceProvider serviceProvider, IOptions<CoreSettings> coreSettings, Func<string, IProcessService> processDelegate)
        {
            _serviceProvider = serviceProvider;
            _coreSettings = coreSettings;
            _processDelegate = processDelegate;
        }

        public Task EnqueueScheduledTask(TaskSettings settings)
        {
            lock (QueueLock)
            {
                // a schedule that fires while its pipeline still waits in the queue is not queued twice
                if (Queue.Any(q => GetKey(q) == GetKey(settings)))
                {
                    Log.Information($"Pipeline '{settings.PipelineID}' is already queued; scheduled run '{settings.ScheduleID}' skipped.");
                    return Task.CompletedTask;
                }

                Queue.Add(settings);
            }

            StartQueuedTasks();
            return Task.CompletedTask;
        }

        public Task EnqueueManualTask(TaskSettings settings)
        {
            lock (QueueLock)
            {
                Queue.Add(settings);
            }

            StartQueuedTasks();
            return Task.CompletedTask;
        }

        public async Task<PipelineExecutionResult> TestStep(ConnectionCredentials connectionCredentials, PipelineStep step)
        {
            var processService = _processDelegate(step.StepDetails.StepTypeCode);

            return await processService.TestStep(connectionCredentials, step, new CancellationTokenSource());
        }

        /// <summary>
        /// Removes the pipeline's queued runs and stops its running execution.
        /// </summary>
        public async Task StopPipeline(ConnectionCredentials connectionCredentials, string pipelineID)
        {
            var key = GetKey(connectionCredentials.ServerName, connectionCredentials.ClusterName, pipelineID);

            lock (QueueLock)
            {
                Queue.RemoveAll(q => GetKey(q) == key);

                if (Running.TryGetValue(key, out var cancellationTokenSource))
                {
                    cancellationTokenSource.Cancel();
                }
            }

            // the log marks the execution stopped, so that a run on another node stops too (CheckIfStopRequested)
            using var scope = _serviceProvider.CreateScope();
            var pipelineLogService = scope.ServiceProvider.GetRequiredService<IPipelineLogService>();
            var runningLogs = await pipelineLogService.GetAllRunningPipelineLogs(connectionCredentials);

            foreach (var log in runningLogs.Where(l => l.PipelineID == pipelineID && string.IsNullOrEmpty(l.StepID)))
            {
                await pipelineLogService.CreatePipelineLogEndEntry(connectionCredentials, log.ExecutionID, log.PipelineName, pipelineID, "Stopped");
            }
        }

        /// <summary>
        /// The runs of the given cluster that wait in the queue.
        /// </summary>
        public IEnumerable<TaskSettings> GetExecutionQueue(ConnectionCredentials connectionCredentials)
        {
            lock (QueueLock)
            {
                return Queue
                    .Where(q => q.ServerName == connectionCredentials.ServerName && q.ClusterName == connectionCredentials.ClusterName)
                    .ToList();
            }
        }

        private void StartQueuedTasks()
        {
            var toStart = new List<(TaskSettings, CancellationTokenSource)>();

            lock (QueueLock)
            {
                foreach (var settings in Queue.ToList())
                {
                    var key = GetKey(settings);

                    if (Running.ContainsKey(key))
                    {
                        continue;
                    }

                    var cancellationTokenSource = new CancellationTokenSource();
                    Running[key] = cancellationTokenSource;
                    Queue.Remove(settings);
                    toStart.Add((settings, cancellationTokenSource));
                }
            }

            foreach (var (settings, cancellationTokenSource) in toStart)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await RunPipeline(settings, cancellationTokenSource);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, $"Pipeline '{settings.PipelineID}' could not be executed.");
                    }
                    finally
                    {
                        lock (QueueLock)
                        {
                            Running.Remove(GetKey(settings));
                        }

                        StartQueuedTasks();
                    }
                });
            }
        }

        /// <summary>
        /// Runs the active steps of the pipeline in their order and logs the execution.
        /// </summary>
        /// <returns>The status code of the execution</returns>
        public async Task<string> RunPipeline(TaskSettings settings, CancellationTokenSource cancellationTokenSource)
        {
            using var scope = _serviceProvider.CreateScope();
            var pipelineService = scope.ServiceProvider.GetRequiredService<IPipelineService>();
            var pipelineStepService = scope.ServiceProvider.GetRequiredService<IPipelineStepService>();
            var pipelineLogService = scope.ServiceProvider.GetRequiredService<IPipelineLogService>();
            var pipelineStepLogService = scope.ServiceProvider.GetRequiredService<IPipelineStepLogService>();

            var connectionCredentials = new ConnectionCredentials
            {
                ServerName = settings.ServerName,
                ClusterName = settings.ClusterName,
                // a scheduled run connects as the schedulers do; its starter ("Scheduler 'ID'") goes to the log only
                Username = settings.IsScheduled ? "SQL" : settings.StartedBy
            };

            var pipeline = await pipelineService.GetPipeline(connectionCredentials, settings.PipelineID);
            if (pipeline == null)
            {
                Log.Warning($"Pipeline '{settings.PipelineID}' does not exist; run not started.");
                return null;
            }

            var startResult = await pipelineLogService.CreatePipelineLogStartEntry(connectionCredentials, pipeline.PipelineName, pipeline.PipelineID, settings.StartedBy);
            var executionID = startResult.Output[SqlCommandOutputParams.OutputID];

            var steps = (await pipelineStepService.GetAllPipelineSteps(connectionCredentials, pipeline.PipelineID))
                .Where(s => s.Active)
                .OrderBy(s => s.OrderOfExecution)
                .ToList();

            var pipelineStatus = "Success";

            foreach (var step in steps)
            {
                if (cancellationTokenSource.IsCancellationRequested || await pipelineLogService.CheckIfStopRequested(connectionCredentials, executionID))
                {
                    pipelineStatus = "Stopped";
                    break;
                }

                if (!ShouldRun(step.RunConditionCODE, pipelineStatus))
                {
                    await pipelineLogService.CreatePipelineStepLogSkipEntry(connectionCredentials, executionID, pipeline.PipelineID, step.StepID);
                    continue;
                }

                await pipelineLogService.CreatePipelineStepLogStartEntry(connectionCredentials, executionID, pipeline.PipelineID, step.StepID);
                var stepStatus = await RunStep(step, connectionCredentials, executionID, cancellationTokenSource, pipelineStepLogService);
                await pipelineLogService.CreatePipelineStepLogEndEntry(connectionCredentials, executionID, pipeline.PipelineID, step.StepID, stepStatus);

                pipelineStatus = CombineStatus(pipelineStatus, stepStatus);

                if (pipelineStatus is "Stopped" or "ExecutionTimeExceeded")
                {
                    break;
                }
            }

            await pipelineLogService.CreatePipelineLogEndEntry(connectionCredentials, executionID, pipeline.PipelineName, pipeline.PipelineID, pipelineStatus);

            return pipelineStatus;
        }

        private async Task<string> RunStep(PipelineStep step, ConnectionCredentials connectionCredentials, string executionID,
            CancellationTokenSource cancellationTokenSource, IPipelineStepLogService pipelineStepLogService)
        {
            using var stepCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            if (step.TimeExecutionLimit is > 0)
            {
                stepCancellationTokenSource.CancelAfter(TimeSpan.FromMinutes(step.TimeExecutionLimit.Value));
            }

            try
            {
                var processService = _processDelegate(step.StepDetails?.StepTypeCode ?? string.Empty);
                var result = await processService.StartStep(step, connectionCredentials, executionID, stepCancellationTokenSource);

                return string.IsNullOrEmpty(result?.ExecutionStatus) ? "Success" : result.ExecutionStatus;
            }
            catch (OperationCanceledException)
            {
                return cancellationTokenSource.IsCancellationRequested ? "Stopped" : "ExecutionTimeExceeded";
            }
            catch (Exception e)
            {
                Log.Error(e, $"Step '{step.StepID}' of pipeline '{step.PipelineID}' failed.");
                var message = e is KeyNotFoundException ? $"Step type '{step.StepDetails?.StepTypeCode}' is not supported." : e.Message;
                await pipelineStepLogService.PostPipelineStepLog(connectionCredentials,
                    new PostPipelineStepLogMessageModel(executionID, step, message), PipelineStepLogLevel.ERROR);

                return "Error";
            }
        }

        /// <summary>
        /// Whether a step runs, after its run condition and the status of the steps before it.
        /// </summary>
        public static bool ShouldRun(string runConditionCODE, string pipelineStatus)
        {
            var failed = pipelineStatus is "Error" or "Finished (with errors)";

            return runConditionCODE switch
            {
                "OnSuccess" => !failed,
                "OnError" or "OnFailure" => failed,
                _ => true
            };
        }

        private static string CombineStatus(string pipelineStatus, string stepStatus)
        {
            if (stepStatus is "Stopped" or "ExecutionTimeExceeded")
            {
                return stepStatus;
            }

            if (stepStatus is "Error" or "Finished (with errors)" || pipelineStatus == "Error")
            {
                return "Error";
            }

            return stepStatus == "Warning" || pipelineStatus == "Warning" ? "Warning" : "Success";
        }

        private static string GetKey(TaskSettings settings)
        {
            return GetKey(settings.ServerName, settings.ClusterName, settings.PipelineID);
        }

        private static string GetKey(string serverName, string clusterName, string pipelineID)
        {
            return $"{serverName}/{clusterName}/{pipelineID}";
        }
    }
}
