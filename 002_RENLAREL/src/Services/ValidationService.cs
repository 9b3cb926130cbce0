using RENLAREL.Services.DatabaseSettings;
using RENLAREL.Services.Integration.DataSources;
using RENLAREL.Validators;
using System.Linq;
using System.Threading.Tasks;
using RENLAREL.Models;

namespace RENLAREL.Services
{
    public class ValidationService : IValidationService
    {
        private readonly IDataSourceService _dataSourceService;
        private readonly IConnectorService _connectorService;

        public ValidationService(IDataSourceService dataSourceService, IConnectorService connectorService)
        {
            _dataSourceService = dataSourceService;
            _connectorService = connectorService;
        }

        public async Task<ValidationPayload> GetValidationPayload(ConnectionCredentials connectionCredentials)
        {
            var result = new ValidationPayload();
            var dataSources = await _dataSourceService.GetAllDataSources(connectionCredentials);
            result.DataSourceIds = dataSources.Select(dataSource => dataSource.DataSourceID);

            var connectors = await _connectorService.GetAllConnectors(connectionCredentials);
            result.Connectors = connectors.Data;

            return result;
        }
    }
}
