/*
 * Builds PipelineScheduler objects from dependencies received once through its constructor, so
 * callers do not gather the seven services themselves. Each GetPipelineScheduler call creates a
 * new scheduler, but all schedulers from one factory share the same service instances.
 */
using RENLAREL.Services.Integration.Pipelines;
using RENLAREL.Services.Integration.Pipelines.PipelineHandler;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace RENLAREL.Services.Schedulers.PipelineScheduler;

public class PipelineSchedulerFactory : IPipelineSchedulerFactory
{
    private readonly IAppInfoService _appInfoService;
    private readonly IPipelineScheduleService _pipelineScheduleService;
    private readonly IPipelineService _pipelineService;
    private readonly IUserPreferenceService _userPreferenceService;

    private readonly IConfiguration _configuration;
    /// <summary>
    /// PipelineHandler is held as the concrete class, not an interface, and is passed through
    /// unchanged.
    /// </summary>
    private readonly PipelineHandler _pipelineHandler;
    private readonly IConfigurationService _configurationService;

    public PipelineSchedulerFactory(IAppInfoService appInfoService, IPipelineScheduleService pipelineScheduleService,
        IPipelineService pipelineService, IUserPreferenceService userPreferenceService, IConfiguration configuration,
        PipelineHandler pipelineHandler, IConfigurationService configurationService)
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
    /// Arguments map by position, so their order must match the PipelineScheduler constructor; the
    /// fields are passed in the same order the factory received them.
    /// </summary>
    public PipelineScheduler GetPipelineScheduler()
    {
        return new(_appInfoService, _pipelineScheduleService, _pipelineService, _userPreferenceService,
            _configuration, _pipelineHandler, _configurationService);
    }
}
