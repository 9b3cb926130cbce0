using Microsoft.Extensions.DependencyInjection;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Services;
using RENLAREL.Services.Integration.Pipelines;
using RENLAREL.Services.Schedulers.PipelineScheduler;
using Xunit;
using static RENLAREL.Tests.StandInApp;

namespace RENLAREL.Tests;

/// <summary>
/// A pipeline schedule stored in the app's database (on the SQL Server stand-in), picked up by the pipeline scheduler and run on time.
/// </summary>
// the pipeline queue is one per process, and an app runs whatever is queued: the test classes whose apps queue runs take turns
[Collection("Pipeline queue")]
public class PipelineScheduleTests : IClassFixture<SqlServerStandIn>
{
    private readonly SqlServerStandIn database;

    public PipelineScheduleTests(SqlServerStandIn database)
    {
        this.database = database;
    }

    [Fact]
    public async Task ScheduledRunExecutesItsStepsAndIsLoggedWithTheSchedulerAsStarter()
    {
        using var app = new StandInApp(this.database, new Dictionary<string, string> { ["AppConfiguration:CoreSettings:DomainName"] = "NODE1" });
        using var scope = app.Services.CreateScope();
        var services = scope.ServiceProvider;
        await services.GetRequiredService<IUserPreferenceService>().SetSchedulerOwnerServer(Credentials, "NODE1");
        var pipelineID = (await services.GetRequiredService<IPipelineService>().PostPipeline(Credentials, new Pipeline { PipelineName = "Nightly" }))
            .Output[SqlCommandOutputParams.OutputID];
        await services.GetRequiredService<IPipelineStepService>().PostPipelineStep(Credentials, new PipelineStep
        {
            PipelineID = pipelineID, StepName = "Count", Active = true, StepCompanyIDs = [],
            StepDetails = new SqlExecutionStepDetails { SqlCommand = "CREATE TABLE dbo.ScheduledRun (RunNo INT); INSERT INTO dbo.ScheduledRun VALUES (1);" }
        });
        await services.GetRequiredService<IPipelineScheduleService>().PostSchedule(Credentials, new PipelineSchedule
        {
            PipelineID = pipelineID, ScheduleID = "S1", ScheduleName = "Soon", Active = true,
            ScheduleDetails = new PipelineScheduleDetails { TimeUnit = TimeUnitCodes.Single, SingleExecutionDate = DateTime.UtcNow.AddSeconds(2) }
        });

        // as the app does at start and at each synchronization: the stored schedules become scheduler jobs
        await services.GetRequiredService<IPipelineSchedulerFactory>().GetPipelineScheduler().RunInitialJob(Credentials);
        PipelineLogTableEntry run = null;
        for (var i = 0; i < 300 && run?.EndTime == null; i++)
        {
            await Task.Delay(100);
            run = (await services.GetRequiredService<IPipelineLogTableService>().GetPipelineLogTableEntries(Credentials, DateTime.UtcNow.AddHours(-1)))
                .FirstOrDefault(entry => entry.PipelineID == pipelineID && entry.LogType == PipelineLogTableEntryType.Execution);
        }

        Assert.Equal(("Scheduler 'S1'", "Success"), (run?.StartedBy, run?.StatusCODE));
        Assert.Equal("Success", Assert.Single(run.StepLogs).StatusCODE);
        var rows = await services.GetRequiredService<IClusterConnector>().ExecuteQueryAsync(Credentials, "SELECT RunNo FROM dbo.ScheduledRun");
        Assert.Single(rows.Data);
    }
}
