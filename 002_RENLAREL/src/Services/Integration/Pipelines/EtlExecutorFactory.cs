/*
 * Builds the executor for ETL pipeline steps. The factory receives the services an ETL step needs
 * once and keeps them. Each GetEtlExecutor call passes them into a new EtlSqlProcessService.
 * Callers see only the IProcessService interface, so the concrete SQL-based executor and its long
 * dependency list stay inside this class.
 */
using RENLAREL.Services.Integration.Companies;
using RENLAREL.Services.Integration.DataSources;

namespace RENLAREL.Services.Integration.Pipelines
{
    public class EtlExecutorFactory : IEtlExecutorFactory
    {
        private readonly IClusterConnector _clusterConnector;
        private readonly ICompanyService _companyService;
        private readonly IDataDeletionHandler _dataDeletionHandler;
        private readonly IPipelineStepLogService _pipelineStepLogService;
        private readonly IDataSourceService _dataSourceService;
        private readonly IPipelineLogService _pipelineLogService;
        private readonly IUserPreferenceService _userPreferencesService;
        private readonly ISqlDataExtractionService _sqlDataExtractionService;
        private readonly IDataSourceResolverFactory _dataSourceResolverFactory;
        private readonly IAgentService _agentService;
        private readonly IResponseService _responseService;

        /// <summary>
        /// No argument is checked for null here. Each is only stored so it can be handed on when an
        /// executor is built.
        /// </summary>
        public EtlExecutorFactory(IClusterConnector clusterConnector, ICompanyService companyService, IDataDeletionHandler dataDeletionHandler,
            IPipelineLogService pipelineLogService, IPipelineStepLogService pipelineStepLogService, IDataSourceService dataSourceService, IUserPreferenceService userPreferenceService, ISqlDataExtractionService sqlDataExtractionService,
            IDataSourceResolverFactory dataSourceResolverFactory, IAgentService agentService, IResponseService responseService)
        {
            _clusterConnector = clusterConnector;
            _dataDeletionHandler = dataDeletionHandler;
            _pipelineLogService = pipelineLogService;
            _pipelineStepLogService = pipelineStepLogService;
            _dataSourceService = dataSourceService;
            _companyService = companyService;
            _userPreferencesService = userPreferenceService;
            _sqlDataExtractionService = sqlDataExtractionService;
            _dataSourceResolverFactory = dataSourceResolverFactory;
            _agentService = agentService;
            _responseService = responseService;
        }

        public IProcessService GetEtlExecutor()
        {
            // A fresh instance is built on every call because EtlSqlProcessService keeps per-run
            // state in fields, such as the connector module ID. Handing one shared instance to
            // concurrent steps would mix that state between them.
            return new EtlSqlProcessService(_dataDeletionHandler, _pipelineLogService, _pipelineStepLogService, _sqlDataExtractionService,
                _clusterConnector, _dataSourceService, _companyService, _userPreferencesService, _dataSourceResolverFactory, _agentService, _responseService);
        }
    }
}
