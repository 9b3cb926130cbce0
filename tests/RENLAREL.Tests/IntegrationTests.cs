using System.Reflection;
using FluentValidation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using RENLAREL.DTOs.AppConfiguration;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.Excel;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Models.Integration.StepDetails.FileImportStepDetails;
using RENLAREL.Models.Parameters;
using RENLAREL.Services;
using RENLAREL.Services.Excel;
using RENLAREL.Services.Integration.Pipelines;
using RENLAREL.Services.Integration.Pipelines.PipelineHandler;
using RENLAREL.Services.Parameters;
using RENLAREL.Services.Schedulers;
using RENLAREL.Services.Schedulers.PipelineScheduler;
using RENLAREL.Validators;
using RENLAREL.Validators.Integration;
using Telerik.Windows.Documents.Spreadsheet.FormatProviders.OpenXml.Xlsx;
using Xunit;

namespace RENLAREL.Tests;

/// <summary>
/// The integration jobs: pipeline runs, schedules, file import and step validation.
/// </summary>
public class IntegrationTests
{
    /// <summary>
    /// An implementation of T whose methods answer from <see cref="Answers"/> (by method name) or with defaults, and record their calls.
    /// </summary>
    public class Fake<T> : DispatchProxy where T : class
    {
        public Dictionary<string, Func<object[], object>> Answers { get; } = new();
        public List<string> Calls { get; } = new();

        public static Fake<T> Create() => (Fake<T>)(object)DispatchProxy.Create<T, Fake<T>>();

        public T Object => (T)(object)this;

        protected override object Invoke(MethodInfo method, object[] args)
        {
            this.Calls.Add($"{method.Name}({string.Join(",", args.Select(a => a?.ToString()))})");
            if (this.Answers.TryGetValue(method.Name, out var answer))
                return answer(args);
            var type = method.ReturnType;
            if (type == typeof(Task))
                return Task.CompletedTask;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var result = type.GetGenericArguments()[0];
                return typeof(Task).GetMethod(nameof(Task.FromResult)).MakeGenericMethod(result)
                    .Invoke(null, new[] { result.IsValueType ? Activator.CreateInstance(result) : null });
            }
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }

    private sealed class RecordingStepService(string code, List<string> runs) : IProcessService
    {
        public Task<PipelineExecutionResult> StartStep(PipelineStep step, ConnectionCredentials connectionCredentials, string executionID, CancellationTokenSource cancellationToken)
        {
            runs.Add($"{code}:{step.StepID}:{executionID}");
            return Task.FromResult(new PipelineExecutionResult(code == "SqlExecution" ? "Success" : "Warning", null));
        }

        public Task<PipelineExecutionResult> TestStep(ConnectionCredentials connectionCredentials, PipelineStep step, CancellationTokenSource cancellationTokenSource)
        {
            runs.Add($"test {code}:{step.StepID}");
            return Task.FromResult(new PipelineExecutionResult("Success", null));
        }
    }

    private static readonly ConnectionCredentials Credentials = new() { ServerName = "LOCAL", ClusterName = "C1", Username = "anna" };

    private readonly List<string> runs = new();
    private readonly Fake<IPipelineLogService> logs = Fake<IPipelineLogService>.Create();

    private PipelineHandler Handler(params PipelineStep[] steps)
    {
        var pipelines = Fake<IPipelineService>.Create();
        pipelines.Answers["GetPipeline"] = args => Task.FromResult(new Pipeline { PipelineID = (string)args[1], PipelineName = "Nightly" });
        var pipelineSteps = Fake<IPipelineStepService>.Create();
        pipelineSteps.Answers["GetAllPipelineSteps"] = _ => Task.FromResult(steps.ToList());
        this.logs.Answers["CreatePipelineLogStartEntry"] = _ => Task.FromResult(new ExecuteSqlCommandResult { Output = { [SqlCommandOutputParams.OutputID] = "7" } });

        var services = new ServiceCollection()
            .AddSingleton(pipelines.Object)
            .AddSingleton(pipelineSteps.Object)
            .AddSingleton(this.logs.Object)
            .AddSingleton(Fake<IPipelineStepLogService>.Create().Object)
            .BuildServiceProvider();

        var codes = new[] { "SqlExecution", "Agent", "Email" };
        return new PipelineHandler(services, Options.Create(new CoreSettings()),
            code => codes.Contains(code) ? new RecordingStepService(code, this.runs) : throw new KeyNotFoundException());
    }

    private static PipelineStep Step(string id, int order, IStepDetails details, bool active = true, string runCondition = null) =>
        new() { PipelineID = "P1", StepID = id, OrderOfExecution = order, Active = active, StepDetails = details, RunConditionCODE = runCondition };

    [Fact]
    public async Task PipelineStepsAreDispatchedByTypeCodeInTheirOrder()
    {
        var handler = this.Handler(
            Step("S2", 2, new AgentStepDetails()),
            Step("S1", 1, new SqlExecutionStepDetails()),
            Step("S3", 3, new Models.Integration.StepDetails.EmailStepDetails.EmailStepDetails(), active: false));

        var status = await handler.RunPipeline(TaskSettings.CreateManualTask("LOCAL", "C1", "P1", "anna"), new CancellationTokenSource());

        Assert.Equal(new[] { "SqlExecution:S1:7", "Agent:S2:7" }, this.runs);
        Assert.Equal("Warning", status);
        Assert.Contains(this.logs.Calls, c => c.StartsWith("CreatePipelineStepLogEndEntry") && c.EndsWith(",7,P1,S2,Warning)"));
        Assert.Contains(this.logs.Calls, c => c.StartsWith("CreatePipelineLogEndEntry") && c.EndsWith(",7,Nightly,P1,Warning)"));
    }

    [Fact]
    public async Task StepOfAnUnknownTypeFailsAndStepsThatNeedSuccessAreSkipped()
    {
        var handler = this.Handler(
            Step("S1", 1, new NotSupportedStepDetails { StepTypeCode = "Retired" }),
            Step("S2", 2, new AgentStepDetails(), runCondition: "OnSuccess"),
            Step("S3", 3, new SqlExecutionStepDetails(), runCondition: "OnError"));

        var status = await handler.RunPipeline(TaskSettings.CreateManualTask("LOCAL", "C1", "P1", "anna"), new CancellationTokenSource());

        Assert.Equal("Error", status);
        Assert.Equal(new[] { "SqlExecution:S3:7" }, this.runs);
        Assert.Contains(this.logs.Calls, c => c.StartsWith("CreatePipelineStepLogSkipEntry") && c.EndsWith(",7,P1,S2)"));
    }

    [Fact]
    public async Task TestOfAStepGoesToTheServiceOfItsType()
    {
        var result = await this.Handler().TestStep(Credentials, Step("S1", 1, new AgentStepDetails()));

        Assert.Equal("Success", result.ExecutionStatus);
        Assert.Equal(new[] { "test Agent:S1" }, this.runs);
    }

    [Fact]
    public async Task DailyScheduleRunsNextAtItsTime()
    {
        var preferences = Fake<IUserPreferenceService>.Create();
        preferences.Answers["GetSchedulerEnabled"] = _ => Task.FromResult(true);
        preferences.Answers["GetSchedulerOwnerServer"] = _ => Task.FromResult("node1");
        var appInfo = Fake<IAppInfoService>.Create();
        appInfo.Answers["GetAppSettingsDomainName"] = _ => "NODE1";
        var scheduler = new PipelineScheduler(appInfo.Object, Fake<IPipelineScheduleService>.Create().Object, Fake<IPipelineService>.Create().Object,
            preferences.Object, new ConfigurationBuilder().Build(), Fake<IPipelineHandler>.Create().Object, Fake<IConfigurationService>.Create().Object);
        var schedule = new PipelineSchedule
        {
            PipelineID = "P1",
            ScheduleID = "daily",
            Active = true,
            ScheduleDetails = new PipelineScheduleDetails { TimeUnit = TimeUnitCodes.Day, ExecutionInterval = 1, ExecutionTime = new DateTime(2000, 1, 1, 6, 30, 0, DateTimeKind.Utc) }
        };

        await scheduler.CreateJobInScheduler(Credentials, schedule);
        var next = Assert.Single(await scheduler.GetAllClusterPipelineExecutionSchedules(Credentials));
        scheduler.DeleteJob(Credentials, schedule);

        Assert.Equal(("P1", "daily"), (next.PipelineID, next.ScheduleID));
        Assert.Equal(new TimeSpan(6, 30, 0), next.NextRun.Value.TimeOfDay);
        Assert.InRange(next.NextRun.Value - DateTime.UtcNow, TimeSpan.Zero, TimeSpan.FromDays(1));
        Assert.Null(FluentSchedulerHelper.GetSchedule("LOCAL/C1/P1/daily"));
    }

    [Fact]
    public void WeeklyScheduleThatPassedThisWeekRunsNextWeek()
    {
        var details = new PipelineScheduleDetails { SelectedWeekday = (int)DayOfWeek.Monday, ExecutionTime = new DateTime(2000, 1, 1, 8, 0, 0) };

        // Wednesday 2026-12-09: Monday's run has passed
        var next = PipelineScheduler.GetNextAvailableDateForWeeklyExecution(new DateTime(2026, 12, 9, 12, 0, 0, DateTimeKind.Utc), details);

        Assert.Equal(new DateTime(2026, 12, 14, 8, 0, 0, DateTimeKind.Utc), next);
    }

    [Fact]
    public async Task FileImportReadsTheColumnsOfACsvAndAnExcelFile()
    {
        // as the host does at start: ExcelDataReader needs the Windows code pages
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        var folder = Directory.CreateTempSubdirectory("renlarel-import").FullName;
        File.WriteAllText(Path.Combine(folder, "orders.csv"), "OrderNo;Amount\n1;10.5\n");
        var excel = new ExcelService();
        File.WriteAllBytes(Path.Combine(folder, "plan.xlsx"), excel.CreateExcelFile(new CreateExcelFileModel
        {
            Data = new[] { new Dictionary<string, object> { ["Product"] = "A-1", ["Quantity"] = 3 } },
            FormatProvider = new XlsxFormatProvider()
        }));
        var import = new FileImportService(null, null, null, null, null, null, null, null, excel, null, null, null);

        FileImportStepDetails Details(string fileName) => new()
        {
            IsLocalFileSystem = true, FolderPath = folder, FileName = fileName, Encoding = "utf-8",
            FieldSeparator = ";", Enclosure = "\"", FilesHaveHeaderRow = true
        };

        var csvColumns = await import.GetInitialFileImportColumns(Details("*.csv"));
        var excelColumns = await import.GetInitialFileImportColumns(Details("*.xlsx"));

        Assert.Equal(new[] { "OrderNo", "Amount" }, csvColumns.Select(c => c.TargetColumnName));
        Assert.Equal(new[] { "Product", "Quantity" }, excelColumns.Select(c => c.TargetColumnName));
    }

    [Fact]
    public void AgentStepWithoutModuleIsRefused()
    {
        var step = Step("S1", 1, new AgentStepDetails { ModuleID = "", CompanyKeys = new[] { "DS1|1000" } });

        var validator = StepValidatorResolver.ResolveStepValidator(step.StepDetails, new ValidationPayload());
        var result = validator.Validate(new ValidationContext<PipelineStep>(step));

        Assert.Equal("'Module' must not be empty.", Assert.Single(result.Errors).ErrorMessage);
    }

    [Fact]
    public void OnlyActiveParameterValuesReachTheParameterJson()
    {
        var parameters = new ParametersService();
        var stored = parameters.SerializeParameters(new[]
        {
            new Parameter { ParameterID = "Year", Values = { new ParameterValue { Value = "2025", Active = false }, new ParameterValue { Value = "2026", Active = true } } }
        });

        Assert.Equal("{\"Year\":[\"2026\"]}", parameters.ConvertToParameterJSONString(stored));
    }

    [Fact]
    public void SavingThePlaceholderPasswordKeepsTheStoredOne()
    {
        var credentials = new CredentialsService();
        var key = "RenlarelTest" + Guid.NewGuid().ToString("N");
        credentials.SaveCredentials(new CredentialsDto { UserName = "proxy", Password = "secret" }, key);

        credentials.SaveCredentials(credentials.GetCredentialsWithPlaceholderPassword(key), key);

        Assert.Equal("secret", credentials.GetCredentials(key).Password);
        Assert.Equal(CredentialsService.PlaceholderPassword, credentials.GetCredentialsWithPlaceholderPassword(key).Password);
    }
}
