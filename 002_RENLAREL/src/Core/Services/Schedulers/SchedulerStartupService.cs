/*
 * Starts the background jobs. InitSchedulers registers a one-shot schedule under a fixed name that
 * runs right away, then registers the periodic pipeline and email jobs without waiting for it. The
 * one-shot job walks each configured server and its registered databases and probes each database
 * through the configuration service. For a database whose info reports an active user, it runs the
 * pipeline initial job and then the email initial job. After the loop, the one-shot schedule
 * removes itself from the shared registry. Exceptions that escape the loop are logged, not
 * rethrown.
 */
using RENLAREL.Extensions;
using Microsoft.Extensions.Options;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Services.Schedulers.PipelineScheduler;
using Serilog;
using System.Threading.Tasks;
using RENLAREL.Services.Schedulers.EmailScheduler;

namespace RENLAREL.Services.Schedulers
{
    public class SchedulerStartupService
    {
        private readonly string InitialJobName = "InitialJobsExecution";

        private readonly CoreSettings _coreSettings;
        private readonly IConfigurationService _configurationService;
        private readonly PipelineScheduler.PipelineScheduler _pipelineScheduler;
        private readonly IEmailScheduler _emailScheduler;

        public SchedulerStartupService(
            IOptionsSnapshot<CoreSettings> coreSettings,
            IConfigurationService configurationService,
            PipelineScheduler.PipelineScheduler pipelineScheduler,
            IEmailScheduler emailScheduler
        )
        {
            _coreSettings = coreSettings.Value;
            _configurationService = configurationService;
            _pipelineScheduler = pipelineScheduler;
            _emailScheduler = emailScheduler;
        }

        public void InitSchedulers()
        {
            // If InitSchedulers is called again, this stops an earlier initial schedule that is
            // still registered.
            FluentSchedulerHelper.RemoveJobFromScheduler(InitialJobName);

            var scheduleName = InitialJobName;
            async Task jobDefinition()
            {
                try
                {
                    await RunInitialJobs();
                }
                catch (System.Exception exception)
                {
                    Log.Error(exception, "An error occured during initial jobs execution. Error: {GetFullMessage}", exception.GetFullMessage());
                }
            }
            // r.Now() makes the job run once as soon as the schedule starts. SetSchedule does not
            // wait for the job, so the periodic jobs below are registered at once.
            var schedule = new FluentScheduler.Schedule(jobDefinition, r => r.Now());
            FluentSchedulerHelper.SetSchedule(scheduleName, schedule);

            RegisterJobSchedules();
        }

        private async Task RunInitialJobs()
        {
            // With no servers configured the job ends here, which also skips the final
            // self-removal and leaves the schedule in the registry.
            DatabaseServers definitions = _coreSettings.DatabaseServers;
            if (definitions is null)
            {
                return;
            }

            foreach ((var server, var definition) in definitions)
            {
                foreach (var database in definition.RegisteredDatabases)
                {
                    // The server key becomes ServerName, and the database's Name becomes
                    // ClusterName.
                    var connectionCredentials = new ConnectionCredentials
                    {
                        ServerName = server,
                        ClusterName = database.Name,
                        Username = "SQL",
                    };
                    try
                    {
                        var dbInfo = await _configurationService.GetDbInfo(connectionCredentials);
                        if (!dbInfo.IsActiveUser)
                        {
                            continue;
                        }
                    }
                    catch (System.Exception)
                    {
                        // A database whose probe throws is skipped without logging, and the loop
                        // moves on to the next one.
                        continue;
                    }

                    // Both calls are awaited in turn. If either throws, the rest of the loop and
                    // the final removal are skipped, and the wrapper logs the error.
                    await _pipelineScheduler.RunInitialJob(connectionCredentials);
                    await _emailScheduler.RunInitialJob(connectionCredentials);
                }
            }

            // Removal happens only after the loop completes without an exception.
            FluentSchedulerHelper.RemoveJobFromScheduler(InitialJobName);
        }

        private void RegisterJobSchedules()
        {
            _pipelineScheduler.RegisterPeriodicJob();
            _emailScheduler.RegisterPeriodicJob();
        }
    }
}
