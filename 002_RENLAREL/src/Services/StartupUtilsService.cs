/*
 * Writes closing log entries for pipeline runs that are still recorded as running. It does this
 * for every registered database on every configured server, but only where this server owns the
 * scheduler. A run without a step ID gets a pipeline end entry. A run with a step ID gets a step
 * message followed by a step end entry. Every entry uses the status "Stopped". Nothing is stopped
 * directly; only log rows are written.
 */
using Newtonsoft.Json;
using    RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Services.Integration.Pipelines;
using RENLAREL.Services.Schedulers.PipelineScheduler;
using Serilog;

namespace RENLAREL.Services
{
  public class StartupUtilsService : IStartupUtilsService
  {
    private readonly IPipelineLogService _pipelineLogService;
    private readonly IPipelineStepLogService _pipelineStepLogService;
    private readonly IPipelineSchedulerFactory _pipelineSchedulerFactory;

    public StartupUtilsService(
      IPipelineLogService pipelineLogService,
      IPipelineStepLogService pipelineStepLogService,
      IPipelineSchedulerFactory pipelineSchedulerFactory)
    {
      _pipelineLogService = pipelineLogService;
      _pipelineStepLogService = pipelineStepLogService;
      _pipelineSchedulerFactory = pipelineSchedulerFactory;
    }

    public async Task StopAllRunningPipelines(Models.AppConfiguration.DatabaseServers databaseServers)
    {
      // With no servers configured, nothing is checked or written.
      if (databaseServers == null) return;

      foreach (var (server, databaseServer) in databaseServers)
      {
        foreach (var cluster in databaseServer.RegisteredDatabases)
        {
          // Each database gets its own credentials with the fixed username shown, and every call
          // below for that database uses them.
          var connectionCredentials = new ConnectionCredentials()
          {
            ServerName = server,
            ClusterName = cluster.Name,
            Username = "SQL"
          };

          try
          {
            // A database whose scheduler is owned by another server is skipped, so its running
            // entries stay open.
            if (!await _pipelineSchedulerFactory.GetPipelineScheduler().IsSchedulerOwnerServer(connectionCredentials))
            {
              continue;
            }

            var runningJobs = await _pipelineLogService.GetAllRunningPipelineLogs(connectionCredentials);

            foreach (var runningJob in runningJobs)
            {
              if (string.IsNullOrEmpty(runningJob.StepID))
              {
                await _pipelineLogService.CreatePipelineLogEndEntry(
                  connectionCredentials,
                  runningJob.ExecutionID,
                  runningJob.PipelineName,
                  runningJob.PipelineID,
                  "Stopped");
              }
              else
              {
                // The step message is posted before the step end entry, so the reason is recorded
                // even if closing the step fails.
                var stepMessagesStartingModel = new PostPipelineStepLogMessageModel(runningJob, "Stopped due to Service restart / shutdown");

                await _pipelineStepLogService.PostPipelineStepLog(
                  connectionCredentials,
                  stepMessagesStartingModel,
                  "Stopped");

                await _pipelineLogService.CreatePipelineStepLogEndEntry(
                  connectionCredentials,
                  runningJob.ExecutionID,
                  runningJob.PipelineID,
                  runningJob.StepID,
                  "Stopped");
              }
            }
          }
          catch (Exception e)
          {
            // A failure anywhere in one database ends the work for that database only. Entries
            // already written stay, the remaining running jobs there stay open, and the loop moves
            // on to the next database.
            Log.Error(e, $"Unable to connect to database '{cluster.Name}'. Error: {e.GetFullMessage()}");
          }
        }
      }
    }
  }
}
