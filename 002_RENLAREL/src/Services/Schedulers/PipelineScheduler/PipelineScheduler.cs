/*
 * Keeps the FluentScheduler job registry in step with the pipeline schedules stored in each
 * configured server and database. A periodic synchronization job calls ScheduleActiveJobs, which
 * visits every registered database, skips inactive or unreachable ones, and rebuilds that
 * database's jobs: each stored schedule's job is removed, then active ones are recreated. Every
 * job is keyed by "server/cluster/pipelineID/scheduleID", with "_n" suffixes for split daily jobs,
 * and that key drives existence checks, removal and per-cluster listing. CreateJobInScheduler
 * dispatches on the time unit to builders that produce cron or fluent schedules. Each job body
 * checks server ownership again when it fires before enqueuing a task through the pipeline
 * handler.
 */
using FluentScheduler;
using Microsoft.Extensions.Configuration;
using RENLAREL.DTOs;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.Integration;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Services.Integration.Pipelines;
using RENLAREL.Services.Integration.Pipelines.PipelineHandler;
using Serilog;
using TimeZoneConverter;

namespace RENLAREL.Services.Schedulers.PipelineScheduler;

/// <summary>
/// Job names built by GetScheduleName are the only link between stored schedules and registered
/// jobs, so any change to the naming must also change removal, the existence check and cluster
/// filtering.
/// </summary>
public class PipelineScheduler : IScheduler
{
    private readonly IAppInfoService _appInfoService;
    private readonly IPipelineScheduleService _pipelineScheduleService;
    private readonly IPipelineService _pipelineService;
    private readonly IUserPreferenceService _userPreferenceService;
    private readonly IConfiguration _configuration;
    private readonly IPipelineHandler _pipelineHandler;
    private readonly IConfigurationService _configurationService;

    /// <summary>
    /// Key of the periodic synchronization job. It has no server/cluster prefix, so cluster
    /// listings never include it.
    /// </summary>
    private readonly string JobSynchronizationName = "JobSynchronization";

    public PipelineScheduler(IAppInfoService appInfoService, 
        IPipelineScheduleService pipelineScheduleService, 
        IPipelineService pipelineService,
        IUserPreferenceService userPreferenceService,
        IConfiguration configuration,
        IPipelineHandler pipelineHandler,
        IConfigurationService configurationService)
    {
        _appInfoService = appInfoService;
        _pipelineScheduleService = pipelineScheduleService;
        _pipelineService = pipelineService;
        _userPreferenceService = userPreferenceService;
        _configuration = configuration;
        _pipelineHandler = pipelineHandler;
        _configurationService = configurationService;
    }

    /// <summary>
    /// Lists every registered job, including the synchronization job. The key becomes the DTO name.
    /// The result is built synchronously and only wrapped in a task.
    /// </summary>
    public async Task<List<ScheduleDto>> GetAllScheduleDtos()
    {
        var scheduleDtos = FluentSchedulerHelper.GetAllSchedules()
            .Select(s => new ScheduleDto { NextRun = s.Value.NextRun, Name = s.Key })
            .ToList();

        var result = await Task.FromResult(scheduleDtos);

        return result;
    }

    /// <summary>
    /// Gives each job of one server/database a display name. For example, pipeline 12 named "Load"
    /// with schedule 3 gives "12 - Load (3)". When no pipeline matches, the name part is empty and
    /// the result is "12  (3)".
    /// </summary>
    public async Task<List<ScheduleDto>> GetPipelineExecutionSchedules(ConnectionCredentials connectionCredentials)
    {
        var allPipelines = await _pipelineService.GetAllPipelines(connectionCredentials);

        var clusterScheduleDtos = await GetAllClusterPipelineExecutionSchedules(connectionCredentials);

        foreach (var scheduleDto in clusterScheduleDtos)
        {
            var pipelineID = scheduleDto.PipelineID;
            var pipelineName = allPipelines.Where(p => p.PipelineID == pipelineID).Select(p => p.PipelineName)
                .FirstOrDefault();

            var pipelinePart = !string.IsNullOrEmpty(pipelineName) ? $"- {pipelineName}" : "";

            scheduleDto.Name = $"{pipelineID} {pipelinePart} ({scheduleDto.ScheduleID})";
        }

        return clusterScheduleDtos;
    }

    public async Task ResetAllPipelineExecutionSchedules()
    {
        await ScheduleActiveJobs();
    }

    /// <summary>
    /// Removal comes first for every stored schedule, because CanAddJobInScheduler refuses to add a
    /// job whose name is already registered. Without it, edited details would never replace the old
    /// job. Inactive schedules end up with no job at all.
    /// </summary>
    public async Task ResetPipelineExecutionSchedules(ConnectionCredentials connectionCredentials)
    {
        var allSchedulesInDatabase = await _pipelineScheduleService.GetAllSchedulesInDatabase(connectionCredentials);
        var allSchedules = allSchedulesInDatabase.ToList<PipelineSchedule>();

        foreach (var schedule in allSchedules)
        {
            RemovePipelineExecutionJobFromScheduler(connectionCredentials, schedule);

            if (schedule.Active)
            {
                await CreateJobInScheduler(connectionCredentials, schedule);
            }
        }
    }

    /// <summary>
    /// Registers or replaces the synchronization job. It reruns ScheduleActiveJobs every
    /// SynchronizationInterval minutes, read from configuration at registration time.
    /// </summary>
    public void RegisterPeriodicJob()
    {
        int synchronizationInterval = _configuration.GetValue<int>("AppConfiguration:CoreSettings:SynchronizationInterval");
        FluentSchedulerHelper.SetSchedule(JobSynchronizationName, new Schedule(
            () => {
            return ScheduleActiveJobs();
            },
            r => {
                r.Every(synchronizationInterval).Minutes();
            }));
    }

    /// <summary>
    /// Walks the configured servers and, on each, every registered database, building credentials
    /// from the server key and the database name. A missing configuration section makes this a
    /// no-op.
    /// </summary>
    public async Task ScheduleActiveJobs()
    {
        var databaseServersPerEnvironment = _configuration.GetSection("AppConfiguration:CoreSettings:DatabaseServers").Get<DatabaseServers>();

        if (databaseServersPerEnvironment == null)
        {
            return;
        }

        // For every server, do the following
        foreach (var currentEnvironmentServer in databaseServersPerEnvironment)
        {
            var server = currentEnvironmentServer.Key;

            // For every registered database on the current server
            foreach (var database in currentEnvironmentServer.Value.RegisteredDatabases)
            {
                var connectionCredentials = new ConnectionCredentials
                {
                    ServerName = server,
                    ClusterName = database.Name,
                    Username = "SQL"
                };

                try
                {
                    // Optimization to reduce database connections when scheduling jobs in the background
                    var dbInfo = await _configurationService.GetDbInfo(connectionCredentials);
                    // Databases whose info reports no active user are skipped without touching
                    // their schedules, so no further queries are made for them.
                    if (!dbInfo.IsActiveUser)
                    {
                        continue;
                    }
                }
                catch (Exception)
                {
                    // If there is a problem connecting to a cluster, do not try to schedule any pipelines for that server and/or database.
                    continue;
                }

                // Errors here are caught and logged inside TryResetPipelineExecutionSchedules, so
                // one failing database does not stop the remaining ones.
                await TryResetPipelineExecutionSchedules(connectionCredentials);
            }
        }
    }

    /// <summary>
    /// Rebuilds the jobs of a single server/database with the same error handling as the periodic
    /// run.
    /// </summary>
    public async Task RunInitialJob(ConnectionCredentials connectionCredentials)
    {
        await TryResetPipelineExecutionSchedules(connectionCredentials);
    }

    /// <summary>
    /// Swallows every exception after logging it. SQL client exceptions get a connection-specific
    /// message; anything else gets a generic scheduling message.
    /// </summary>
    private async Task TryResetPipelineExecutionSchedules(ConnectionCredentials connectionCredentials)
    {
        try
        {
            await ResetPipelineExecutionSchedules(connectionCredentials);
        }
        catch (Exception exception)
        {
            if (exception is Microsoft.Data.SqlClient.SqlException)
            {
                Log.Error(exception,
                    "Unable to connect to following server/database '{Server}/{ClusterName}'. Error: {FullMessage}"
                    , connectionCredentials.ServerName, connectionCredentials.ClusterName, exception.GetFullMessage());
            }
            else
            {
                Log.Error(exception,
                    "Unable to schedule schedule(s) under following server/database: '{Server}/{ClusterName}'. Error: {FullMessage}"
                    , connectionCredentials.ServerName, connectionCredentials.ClusterName, exception.GetFullMessage());
            }
        }
    }

    /// <summary>
    /// Always drops the current job. It is recreated only when the schedule has serialized details,
    /// so a schedule with null details is effectively unscheduled. The Active flag is not consulted
    /// here.
    /// </summary>
    public async Task UpdateJob(ConnectionCredentials connectionCredentials, PipelineSchedule schedule)
    {
        RemovePipelineExecutionJobFromScheduler(connectionCredentials, schedule);
        
        if (schedule.ScheduleDetailsJSON != null)
        {
            await CreateJobInScheduler(connectionCredentials, schedule);
        }
    }

    public void DeleteJob(ConnectionCredentials connectionCredentials, PipelineSchedule schedule)
    {
        RemovePipelineExecutionJobFromScheduler(connectionCredentials, schedule);
    }
    
    /// <summary>
    /// Does nothing when the guard fails. A time unit outside the six listed cases registers
    /// nothing and logs nothing. Builder exceptions are logged and not rethrown, for example an
    /// unknown time zone id or an empty day list.
    /// </summary>
    public async Task CreateJobInScheduler(ConnectionCredentials connectionCredentials, PipelineSchedule schedule)
    {
        if (! await CanAddJobInScheduler(connectionCredentials, schedule))
        {
            return;
        }
        
        PipelineScheduleDetails details = schedule.ScheduleDetails;

        try
        {
            switch (details.TimeUnit)
            {
                case TimeUnitCodes.Single:
                    CreateSingleExecutionJob(connectionCredentials, schedule, details);
                    break;
                case TimeUnitCodes.Minute:
                    CreateMinuteExecutionJob(connectionCredentials, schedule, details);
                    break;
                case TimeUnitCodes.Hour:
                    CreateHourlyExecutionJob(connectionCredentials, schedule, details);
                    break;
                case TimeUnitCodes.Day:
                    CreateDailyExecutionJob(connectionCredentials, schedule, details);
                    break;
                case TimeUnitCodes.Week:
                    CreateWeeklyExecutionJob(connectionCredentials, schedule, details);
                    break;
                case TimeUnitCodes.Month:
                    CreateMonthlyExecutionJob(connectionCredentials, schedule, details);
                    break;
            }
        }
        catch (Exception exception)
        {
            Log.Error(exception,
                "There was an error while trying to add a schedule job: '{0}' for pipeline: '{1}'",
                schedule.ScheduleID, schedule.PipelineID);
        }
    }

    /// <summary>
    /// Only the server whose configured domain name equals the stored owner, ignoring case, may
    /// schedule and run jobs. An empty or missing value on either side means not the owner. This is
    /// checked both when a job is added and each time a job fires.
    /// </summary>
    public async Task<bool> IsSchedulerOwnerServer(ConnectionCredentials connectionCredentials)
    {
        var schedulerOwnerServer = await _userPreferenceService.GetSchedulerOwnerServer(connectionCredentials);
        var appDomainName = _appInfoService.GetAppSettingsDomainName();

        bool isSchedulerOwnerServer = !string.IsNullOrEmpty(schedulerOwnerServer)
                                      && !string.IsNullOrEmpty(appDomainName)
                                      && schedulerOwnerServer.Equals(appDomainName, StringComparison.OrdinalIgnoreCase);

        return isSchedulerOwnerServer;
    }

    /// <summary>
    /// Removes the base job and every job named "&lt;base&gt;_&lt;n&gt;" created by the split daily
    /// builder. The trailing underscore stops schedule 3 from removing schedule 30: ".../12/3_0"
    /// matches, ".../12/30" does not.
    /// </summary>
    private static void RemovePipelineExecutionJobFromScheduler(ConnectionCredentials connectionCredentials,
        PipelineSchedule schedule)
    {
        var scheduleName = GetScheduleName(connectionCredentials, schedule);
        FluentSchedulerHelper.RemoveJobFromScheduler(scheduleName);

        List<string> suffixedScheduleNames;
        // The keys are copied into a list under a lock on the registry dictionary before anything
        // is removed, so removal never runs while the keys are being enumerated.
        lock (FluentSchedulerHelper.GetAllSchedules())
        {
            suffixedScheduleNames = FluentSchedulerHelper.GetAllSchedules().Keys
                .Where(name => name.StartsWith(scheduleName + "_", StringComparison.Ordinal))
                .ToList();
        }

        foreach (var suffixedScheduleName in suffixedScheduleNames)
        {
            FluentSchedulerHelper.RemoveJobFromScheduler(suffixedScheduleName);
        }
    }

    /// <summary>
    /// Filters jobs by the "server/cluster/" prefix, ignoring case. The trailing slash keeps
    /// cluster "db" from matching "db2".
    /// </summary>
    public async Task<List<ScheduleDto>> GetAllClusterPipelineExecutionSchedules(
        ConnectionCredentials connectionCredentials)
    {
        var prefix = GetScheduleClusterPrefix(connectionCredentials);

        var clusterScheduleDtos = await GetAllScheduleDtos();
        clusterScheduleDtos =
            clusterScheduleDtos.Where(s => s.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
        return clusterScheduleDtos;
    }

    /// <summary>
    /// The first run comes from GetNextAvailableDateForWeeklyExecution. After that the job repeats
    /// every ExecutionInterval weeks at the UTC hour and minute computed when the job is built.
    /// </summary>
    private void CreateWeeklyExecutionJob(ConnectionCredentials connectionCredentials, PipelineSchedule schedule,
        PipelineScheduleDetails details)
    {
        var executionTimeUtc = GetNextUtcExecution(details);

        FluentSchedulerHelper.SetSchedule(GetScheduleName(connectionCredentials, schedule), new Schedule(GetAction(connectionCredentials, schedule),
            r =>
            {
                // Set the first date of execution, and if we are passed that date go for next possible date at the scheduled time (next week)
                r.OnceAt(GetNextAvailableDateForWeeklyExecution(DateTime.UtcNow, details))
                    .AndEvery(details.ExecutionInterval)
                    .Weeks()
                    .At(executionTimeUtc.Hour, executionTimeUtc.Minute);
            }));
    }

    /// <summary>
    /// The timezone-aware variant is used only when the time zone and both local bounds are
    /// present. Otherwise the hour-only TimeFrom/TimeTo range is turned into cron.
    /// </summary>
    private void CreateMinuteExecutionJob(ConnectionCredentials connectionCredentials, PipelineSchedule schedule,
        PipelineScheduleDetails details)
    {
        // We need to do this to be backward compatible with planned executions intended to run over a day-long time range. 
        // Otherwise, according to our implementation, plan at 12:00-00:00 would only be executed once at 12:00
       
        // new logic will be applied if user selects Timezone or new 24h specific fields
        if (string.IsNullOrEmpty(details.TimeZoneId)
            || details.LocalTimeFrom is null || details.LocalTimeTo is null)
        {
            CreateMinuteExecutionJobOld(connectionCredentials, schedule, details);
            return;
        }

        CreateMinuteExecutionJobNew(connectionCredentials, schedule, details);
    }

    private void CreateMinuteExecutionJobOld(ConnectionCredentials connectionCredentials, PipelineSchedule schedule, PipelineScheduleDetails details)
    {
        var (hourFrom, minuteFrom, hourTo, minuteTo) = GetScheduleTimeRange(details);

        var cronExpression = IsWholeDayRange(hourFrom, minuteFrom, hourTo, minuteTo)
            ? $"*/{details.ExecutionInterval} * * * *"
            : $"*/{details.ExecutionInterval} {hourFrom}-{hourTo} * * *";

        FluentSchedulerHelper.SetSchedule(GetScheduleName(connectionCredentials, schedule), new Schedule(GetAction(connectionCredentials, schedule), cronExpression));
    }

    /// <summary>
    /// Fires every ExecutionInterval minutes around the clock. The local time window is enforced
    /// only when the job runs. Excluded days play no part in minute jobs.
    /// </summary>
    private void CreateMinuteExecutionJobNew(ConnectionCredentials connectionCredentials, PipelineSchedule schedule, PipelineScheduleDetails details)
    {
        var action = GetAction(connectionCredentials, schedule);

        FluentSchedulerHelper.SetSchedule(GetScheduleName(connectionCredentials, schedule), 
            new Schedule(
                () => ExecuteJobInLocalTimeRange(schedule, details, action), 
                $"*/{details.ExecutionInterval} * * * *"));
    }

    private void CreateHourlyExecutionJob(ConnectionCredentials connectionCredentials, PipelineSchedule schedule,
        PipelineScheduleDetails details)
    {
        // We need to do this to be backward compatible with planned executions intended to run over a day-long time range. 
        // Otherwise, according to our implementation, plan at 12:00-00:00 would only be executed once at 12:00
       
        // new logic will be applied if user selects Timezone or new 24h specific fields
        if (string.IsNullOrEmpty(details.TimeZoneId)
            || details.LocalTimeFrom is null || details.LocalTimeTo is null)
        {
            CreateHourlyExecutionJobOld(connectionCredentials, schedule, details);
            return;
        }
            
        CreateHourlyExecutionJobNew(connectionCredentials, schedule, details);
    }

    /// <summary>
    /// With excluded days, the cron day field lists the allowed days, and the conditional action
    /// re-checks the day when the job runs. For example, TimeFrom 08:00, TimeTo 17:00, interval 2
    /// and no exclusions give "0 8-17/2 * * *", which fires at 8, 10, 12, 14 and 16. The minute
    /// field is always 0 here.
    /// </summary>
    private void CreateHourlyExecutionJobOld(ConnectionCredentials connectionCredentials, PipelineSchedule schedule, PipelineScheduleDetails details)
    {
        var daysOfTheWeekForExecutionCronString = "*";
        var action = GetAction(connectionCredentials, schedule);

        if (details.ExcludedDays != null && details.ExcludedDays.Count > 0)
        {
            daysOfTheWeekForExecutionCronString = GetCronDaysOfExecution(details.ExcludedDays);
            action = GetConditionalAction(connectionCredentials, schedule, details);
        }

        var (hourFrom, minuteFrom, hourTo, minuteTo) = GetScheduleTimeRange(details);

        var cronExpression = IsWholeDayRange(hourFrom, minuteFrom, hourTo, minuteTo)
            ? $"{minuteFrom} */{details.ExecutionInterval} * * {daysOfTheWeekForExecutionCronString}"
            : $"{minuteFrom} {hourFrom}-{hourTo}/{details.ExecutionInterval} * * {daysOfTheWeekForExecutionCronString}";
        
        FluentSchedulerHelper.SetSchedule(GetScheduleName(connectionCredentials, schedule), 
            new Schedule(action, cronExpression));
    }

    /// <summary>
    /// Fires at minute 0 of every ExecutionInterval-th UTC hour. The local window check wraps the
    /// action, and excluded days are then judged in the schedule's time zone.
    /// </summary>
    private void CreateHourlyExecutionJobNew(ConnectionCredentials connectionCredentials, PipelineSchedule schedule, PipelineScheduleDetails details)
    {
       
        var action = details.ExcludedDays != null && details.ExcludedDays.Count > 0
            ? GetConditionalAction(connectionCredentials, schedule, details)
            : GetAction(connectionCredentials, schedule);

        FluentSchedulerHelper.SetSchedule(GetScheduleName(connectionCredentials, schedule), 
            new Schedule(
                () => ExecuteJobInLocalTimeRange(schedule, details, action), 
                $"0 */{details.ExecutionInterval} * * *"));
    }
    
    /// <summary>
    /// The day is fixed when the job is built. With LastDayOfMonth it is the length of the current
    /// UTC month, for example 30 when built in April, and that number then stays in the cron
    /// expression. Only the hour and minute of the computed UTC time are used.
    /// </summary>
    private void CreateMonthlyExecutionJob(ConnectionCredentials connectionCredentials, PipelineSchedule schedule,
        PipelineScheduleDetails details)
    {
        var action = GetAction(connectionCredentials, schedule);

        var currentDate = DateTime.UtcNow;
        var day = details.LastDayOfMonth ? DateTime.DaysInMonth(currentDate.Year, currentDate.Month) : details.DayOfMonth;
        var executionTimeUtc = GetNextUtcExecution(details);

        var cronExpression = $"{executionTimeUtc.Minute} {executionTimeUtc.Hour} {day} */{details.ExecutionInterval} *";

        FluentSchedulerHelper.SetSchedule(GetScheduleName(connectionCredentials, schedule), new Schedule(action, cronExpression));
    }

    /// <summary>
    /// Whether a time zone id is set decides between a single cron job in stored time and a set of
    /// jobs regrouped by UTC time.
    /// </summary>
    private void CreateDailyExecutionJob(ConnectionCredentials connectionCredentials, PipelineSchedule schedule,
        PipelineScheduleDetails details)
    {
        // We need to do this to be backward compatible with planned executions not changed by the user after changing timezone functionality. 
        // Otherwise, according to our implementation, there wont be an execution after setting TimeZone to one with no value in settings
        
        // new logic will be applied if user selects Timezone
        if (string.IsNullOrEmpty(details.TimeZoneId))
        {
            CreateDailyExecutionJobOld(connectionCredentials, schedule, details);
        }
        else
        {
            CreateDailyExecutionJobNew(connectionCredentials, schedule, details);
        }
    }

    /// <summary>
    /// Without a time zone, GetNextUtcExecution returns ExecutionTime unchanged, so its hour and
    /// minute go straight into the cron expression.
    /// </summary>
    private void CreateDailyExecutionJobOld(ConnectionCredentials connectionCredentials, PipelineSchedule schedule, PipelineScheduleDetails details)
    {
        var daysOfTheWeekForExecutionCronString = "*";
        var action = GetAction(connectionCredentials, schedule);

        if (details.ExcludedDays != null && details.ExcludedDays.Count > 0)
        {
            daysOfTheWeekForExecutionCronString = GetCronDaysOfExecution(details.ExcludedDays);
            action = GetConditionalAction(connectionCredentials, schedule, details);
        }
        
        var executionTimeUtc = GetNextUtcExecution(details);

        var cronExpression = $"{executionTimeUtc.Minute} {executionTimeUtc.Hour} * * {daysOfTheWeekForExecutionCronString}";

        FluentSchedulerHelper.SetSchedule(GetScheduleName(connectionCredentials, schedule), new Schedule(action, cronExpression));
    }

    /// <summary>
    /// One job is registered per distinct UTC hour and minute. If several groups exist, names get
    /// "_0", "_1" and so on, which RemovePipelineExecutionJobFromScheduler relies on. A single
    /// group keeps the base name.
    /// </summary>
    private void CreateDailyExecutionJobNew(ConnectionCredentials connectionCredentials, PipelineSchedule schedule, PipelineScheduleDetails details)
    {
        var action = details.ExcludedDays != null && details.ExcludedDays.Count > 0
            ? GetConditionalAction(connectionCredentials, schedule, details)
            : GetAction(connectionCredentials, schedule);

        var dayGroups = GetCronGroupsPerUtcHour(details);

        foreach (var (group, index) in dayGroups.Select((group, index) => (group, index)))
        {
            var (hour, minute, dayNames) = group;
            // Day values are DayOfWeek numbers, 0 for Sunday, mapped to cron names. For example,
            // SUN and MON give "SUN,MON".
            var daysOfWeek = string.Join(",", dayNames.Select(d => GetCronDaysOfTheWeek()[(int)d]));

            var cronExpression = $"{minute} {hour} * * {daysOfWeek}";

            var scheduleName = GetScheduleName(connectionCredentials, schedule);
            var finalScheduleName = dayGroups.Count > 1 ? $"{scheduleName}_{index}" : scheduleName;

            FluentSchedulerHelper.SetSchedule(finalScheduleName, new Schedule(action, cronExpression));
        }
    }

    /// <summary>
    /// Registers a one-shot run. Past dates never reach this point, because CanAddJobInScheduler
    /// rejects them.
    /// </summary>
    private void CreateSingleExecutionJob(ConnectionCredentials connectionCredentials, PipelineSchedule schedule, PipelineScheduleDetails details)
    {
        var scheduleName = GetScheduleName(connectionCredentials, schedule);
        FluentSchedulerHelper.SetSchedule(scheduleName, new Schedule(GetAction(connectionCredentials, schedule),
            r => { r.OnceAt(details.SingleExecutionDate); } ));
    }
    
    /// <summary>
    /// The closure captures the credentials and the schedule. Ownership is checked each time the
    /// job fires, so moving ownership to another server stops execution without rebuilding jobs.
    /// </summary>
    private Func<Task> GetAction(ConnectionCredentials connectionCredentials, PipelineSchedule schedule)
    {
        return async () =>
        {
            if (!await IsSchedulerOwnerServer(connectionCredentials))
            {
                return;
            }

            var taskSettings = TaskSettings.CreateScheduledTask(connectionCredentials.ServerName,
                connectionCredentials.ClusterName, schedule.PipelineID, schedule.ScheduleID);

            await _pipelineHandler.EnqueueScheduledTask(taskSettings);
        };
    }

    /// <summary>
    /// Public, with an optional fixed time, so the excluded-day decision can be evaluated for a
    /// given moment. Without it, the current UTC time is read each time the job runs. Callers pass
    /// only schedules with a non-empty ExcludedDays list.
    /// </summary>
    public Func<Task> GetConditionalAction(ConnectionCredentials connectionCredentials,
        PipelineSchedule schedule, PipelineScheduleDetails details, DateTime? currentServerTime = null)
    {
        var action = async () =>
        {
            if (!await IsSchedulerOwnerServer(connectionCredentials)) 
            {
                return;
            }

            var serverTime = currentServerTime ?? DateTime.UtcNow;

            // convert CurrentTime to selected timezone
            if (!string.IsNullOrEmpty(details.TimeZoneId))
            {
                var timeZoneInfo = TZConvert.GetTimeZoneInfo(details.TimeZoneId);
                serverTime = TimeZoneInfo.ConvertTimeFromUtc(serverTime, timeZoneInfo);
            }
            
            // The weekday is taken after conversion into the schedule's time zone when one is set,
            // otherwise in UTC. Its number, 0 for Sunday, is compared with ExcludedDays.
            var todayDayOfTheWeekValue = (int)serverTime.DayOfWeek;

            if (details.ExcludedDays.Contains(todayDayOfTheWeekValue))
            {
                Log.Warning(
                    "Could not enqueue Schedule: {ScheduleID} for PipelineID: {PipelineID}, because todays day of week is excluded from the execution of this schedule",
                    schedule.ScheduleID, schedule.PipelineID);
            }
            else
            {
                var taskSettings = TaskSettings.CreateScheduledTask(connectionCredentials.ServerName,
                    connectionCredentials.ClusterName, schedule.PipelineID, schedule.ScheduleID);

                await _pipelineHandler.EnqueueScheduledTask(taskSettings);
            }
        };

        return action;
    }

    /// <summary>
    /// For example, server "srv1", cluster "db1", pipeline 12 and schedule 3 give "srv1/db1/12/3".
    /// </summary>
    private static string GetScheduleName(ConnectionCredentials connectionCredentials, PipelineSchedule schedule)
    {
        return GetScheduleClusterPrefix(connectionCredentials) + schedule.PipelineID + "/" + schedule.ScheduleID;
    }

    private static string GetScheduleClusterPrefix(ConnectionCredentials connectionCredentials)
    {
        return connectionCredentials.ServerName + "/" + connectionCredentials.ClusterName + "/";
    }

    /// <summary>
    /// A job is added only if scheduling is enabled for this database, this server is the owner, no
    /// job with the base name exists, and a single run is not already in the past. Both preference
    /// lookups run every time. ScheduleDetails is read outside CreateJobInScheduler's try block.
    /// </summary>
    private async Task<bool> CanAddJobInScheduler(ConnectionCredentials connectionCredentials, PipelineSchedule schedule)
    {
        var schedulerEnabled = await _userPreferenceService.GetSchedulerEnabled(connectionCredentials);
        bool isSchedulerOwnerServer = await IsSchedulerOwnerServer(connectionCredentials);

        var scheduleExists = FluentSchedulerHelper.GetAllSchedules().ContainsKey(GetScheduleName(connectionCredentials, schedule));
        var isPastSingleExecution = schedule.ScheduleDetails.TimeUnit == TimeUnitCodes.Single && schedule.ScheduleDetails.SingleExecutionDate < DateTime.UtcNow;

        var canAdd = schedulerEnabled && isSchedulerOwnerServer && !scheduleExists && !isPastSingleExecution;
        return canAdd;
    }

    /// <summary>
    /// SelectedWeekday uses DayOfWeek numbering. If today is Wednesday (3) and Monday (1) is
    /// selected, the offset is -2, giving a past date, which moves forward 7 days to next Monday.
    /// Selecting today's weekday after the execution time has passed also moves forward a week.
    /// </summary>
    public static DateTime GetNextAvailableDateForWeeklyExecution(DateTime currentUtcDate, PipelineScheduleDetails details)
    {
        var nextDayOfWeek = details.SelectedWeekday - (int)currentUtcDate.DayOfWeek;

        var utcDateWithExecutionDay = currentUtcDate.AddDays(nextDayOfWeek);
        var executionDate = GetNextUtcExecution(details, currentUtcDate);
        
        var scheduledDate = new DateTime(utcDateWithExecutionDay.Year, utcDateWithExecutionDay.Month, utcDateWithExecutionDay.Day, executionDate.Hour, executionDate.Minute, 0, DateTimeKind.Utc);
        
        var nextAvailableDateForTimerExecution = currentUtcDate > scheduledDate ? scheduledDate.AddDays(7) : scheduledDate;

        return nextAvailableDateForTimerExecution;
    }

    /// <summary>
    /// With a time zone, it returns the next occurrence of ExecutionLocalTime strictly after
    /// fromUtc, in UTC. For example, in a fixed UTC+2 zone at 10:00 UTC, local time is 12:00, so
    /// local 09:00 today has passed. Tomorrow's 09:00 local becomes 07:00 UTC.
    /// </summary>
    public static DateTime GetNextUtcExecution(PipelineScheduleDetails schedule, DateTime? fromUtc = null)
    {
        // Retain old functionality, return ExecutionTime as is if timezone is not provided
        if (string.IsNullOrEmpty(schedule.TimeZoneId))
        {
            return schedule.ExecutionTime;
        }

        fromUtc ??= DateTime.UtcNow; // Assume fromUtc is in UTC

        var tz = TZConvert.GetTimeZoneInfo(schedule.TimeZoneId);
        var localNow = TimeZoneInfo.ConvertTimeFromUtc(fromUtc.Value, tz);

        // We create a local DateTime using Date + LocalTime in the schedule's timezone
        DateTime localExecution = localNow.Date + schedule.ExecutionLocalTime;

        // Ensure the execution time is set for today or the following day, relative to the timezone
        if (localExecution <= localNow)
        {
            // A time exactly equal to now also moves to the next day, so the result is always in
            // the future.
            localExecution = localExecution.AddDays(1);
        }

        // Convert this local time to UTC for system processing
        DateTime utcExecution = TimeZoneInfo.ConvertTimeToUtc(localExecution, tz);
        return utcExecution;
    }
    
    /// <summary>
    /// Walks seven consecutive dates, starting at today's UTC date, treated as local dates. For
    /// each date that is not excluded, it converts the local execution time to UTC and groups the
    /// resulting UTC weekdays by UTC hour and minute. For example, local Monday 01:00 in UTC+2
    /// becomes Sunday 23:00 UTC. A daylight-saving change inside the week produces a second group.
    /// </summary>
    public static IReadOnlyCollection<(int Hour, int Minute, List<DayOfWeek> ExcludedDays)> GetCronGroupsPerUtcHour(PipelineScheduleDetails details)
    {
        var tz = TZConvert.GetTimeZoneInfo(details.TimeZoneId);
        var excludedDaysSet = new HashSet<int>(details.ExcludedDays ?? new List<int>());

        var activeDaysByHour = new Dictionary<(int Hour, int Minute), List<DayOfWeek>>();

        var todayUtc = DateTime.UtcNow.Date;

        for (var i = 0; i < 7; i++)
        {
            var dayUtc = todayUtc.AddDays(i);
            var dayOfWeek = dayUtc.DayOfWeek;

            if (excludedDaysSet.Contains((int)dayOfWeek))
            {
                continue;
            }

            DateTime localExecution;

            if (details.ExecutionLocalTime == TimeSpan.Zero)
            {
                localExecution = DateTime.SpecifyKind(dayUtc.Date, DateTimeKind.Unspecified);
            }
            else
            {
                var localDateTime = dayUtc.Date + details.ExecutionLocalTime;
                localExecution = DateTime.SpecifyKind(localDateTime, DateTimeKind.Unspecified);
            }

            // An Unspecified time is interpreted in the schedule's zone. A local time inside a
            // spring-forward gap makes this conversion throw, and CreateJobInScheduler logs that
            // error.
            var utcExecution = TimeZoneInfo.ConvertTimeToUtc(localExecution, tz);
            var utcDayOfWeek = utcExecution.DayOfWeek;

            var key = (utcExecution.Hour, utcExecution.Minute);

            if (!activeDaysByHour.ContainsKey(key))
            {
                activeDaysByHour[key] = new List<DayOfWeek>();
            }

            if (!activeDaysByHour[key].Contains(utcDayOfWeek))
            {
                activeDaysByHour[key].Add(utcDayOfWeek);
            }
        }

        var groupedResult = new List<(int Hour, int Minute, List<DayOfWeek> Days)>();

        groupedResult.AddRange(activeDaysByHour.Select(g => (g.Key.Hour, g.Key.Minute, g.Value)));

        return groupedResult;
    }
    
    /// <summary>
    /// Throws when the time zone or either local bound is missing. The timezone-aware builders are
    /// chosen only when all three are present. Both bounds are inclusive, to the second.
    /// </summary>
    public static bool ShouldExecuteInLocalTimeRange(PipelineSchedule schedule, PipelineScheduleDetails details, DateTime? fromUtc = null)
    {
        if (string.IsNullOrEmpty(details.TimeZoneId) || details.LocalTimeFrom is null || details.LocalTimeTo is null)
        {
            throw new ArgumentException(
                "Local time and / or timezoneId not properly set in schedule details when trying to evaluate execution time range based on local time");
        }
        
        var tz = TZConvert.GetTimeZoneInfo(details.TimeZoneId);
        var now = fromUtc ?? DateTime.UtcNow;

        var local = TimeZoneInfo.ConvertTimeFromUtc(now, tz);
        // Fractions of a second are dropped. A "to" bound of 18:00 therefore still admits a check
        // at exactly 18:00:00 but not one at 18:00:01.
        var localTime = new TimeSpan(local.TimeOfDay.Hours, local.TimeOfDay.Minutes, local.TimeOfDay.Seconds);

        var from = details.LocalTimeFrom.Value;
        var to = details.LocalTimeTo.Value;

        var result = false;

        // When from > to, the range wraps midnight. For example, with 22:00–06:00, 23:30 and 05:00
        // pass but 12:00 does not. When from equals to, only that exact second passes.
        if (from <= to)
        {
            // normal time range, e.g. 08:00–18:00
            result = localTime >= from && localTime <= to;
        }
        else
        {
            // override time range, e.g. 23:00-00:00
            result = localTime >= from || localTime <= to;
        }

        if (!result)
        {
            Log.Warning(
                "Could not execute Schedule: {ScheduleID} for PipelineID: {PipelineID}, because local time '{LocalTime}' does not fit the execution time frame of this schedule (between {From} and {To})",
                schedule.ScheduleID, schedule.PipelineID, localTime, from, to);
        }

        return result;
    }
    
    /// <summary>
    /// A null action, or a local time outside the window, skips the run. The window-check warning
    /// is the only trace of the skip.
    /// </summary>
    private static async Task ExecuteJobInLocalTimeRange(PipelineSchedule schedule, PipelineScheduleDetails details, Func<Task>? action)
    {
        if (action != null && ShouldExecuteInLocalTimeRange(schedule, details))
        {
            await action();
        }
    }

    /// <summary>
    /// Defaults to hours 0–23. Both TimeFrom and TimeTo must be set to override them, and only
    /// their hours are taken. The minutes stay at 0 and 59.
    /// </summary>
    private static (int hourFrom, int minuteFrom, int hourTo, int minuteTo) GetScheduleTimeRange(
        PipelineScheduleDetails details)
    {
        var hourFrom = 00;
        var hourTo = 23;

        var minuteFrom = 00;
        var minuteTo = 59;

        var timeFrom = details.TimeFrom;
        var timeTo = details.TimeTo;

        if (timeFrom.HasValue && timeTo.HasValue)
        {
            hourFrom = timeFrom.Value.Hour;
            hourTo = timeTo.Value.Hour;
        }

        return (hourFrom, minuteFrom, hourTo, minuteTo);
    }

    /// <summary>
    /// True when the end hour is exactly one below the start hour, for example 13 to 12. Then the
    /// range covers the full clock. 12 to 0 is not treated as a whole day.
    /// </summary>
    private static bool IsWholeDayRange(int hourFrom, int minuteFrom, int hourTo, int minuteTo)
    {
        return hourFrom > hourTo &&
               hourFrom - hourTo == 1 &&
               minuteFrom == 0 &&
               minuteTo == 59;
    }

    /// <summary>
    /// Keys match the integer values of DayOfWeek, 0 for Sunday, so ExcludedDays and DayOfWeek
    /// values index this map directly.
    /// </summary>
    private static Dictionary<int, string> GetCronDaysOfTheWeek()
    {
        return new Dictionary<int, string>
        {
            { 0, "SUN" },
            { 1, "MON" },
            { 2, "TUE" },
            { 3, "WED" },
            { 4, "THU" },
            { 5, "FRI" },
            { 6, "SAT" }
        };
    }

    /// <summary>
    /// Returns the allowed days. For example, excluded [0, 6] gives "MON,TUE,WED,THU,FRI".
    /// Excluding all seven leaves an empty sequence, on which Aggregate throws
    /// InvalidOperationException.
    /// </summary>
    private static string GetCronDaysOfExecution(List<int> excludedDays)
    {
        return GetCronDaysOfTheWeek()
            .Where(kvp => !excludedDays.Any(day => day.Equals(kvp.Key)))
            .Select(kvp => kvp.Value)
            .Aggregate((p, n) => p + "," + n);
    }
}
