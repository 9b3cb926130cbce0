/*
 * Collects the data that pipeline validation needs: the IDs of all data sources and all
 * connectors, both read with the caller's connection credentials.
 */
using RENLAREL.Models;
using RENLAREL.Services.Integration.DataSources;
using RENLAREL.Extensions;
using RENLAREL.Validators;

namespace RENLAREL.Services;

public class PipelineValidationService: IPipelineValidationService
{
    private readonly IDataSourceService _dataSourceService;
    private readonly Services.DatabaseSettings.IConnectorService _connectorService;

    public PipelineValidationService
    (
        IDataSourceService dataSourceService, 
        Services.DatabaseSettings.IConnectorService connectorService
    )
    {
        _dataSourceService = dataSourceService;
        _connectorService = connectorService;
    }

    public async Task<ValidationPayload> GetValidationPayload(ConnectionCredentials connectionCredentials)
    {
        // DataSourceIds is a Select over the fetched data sources, so the IDs are projected when
        // the payload is enumerated, not here.
        var validationPayload = new ValidationPayload
        {
            DataSourceIds = (await _dataSourceService.GetAllDataSources(connectionCredentials))
                .Select(dataSource => dataSource.DataSourceID),
            Connectors = await _connectorService.GetAllConnectors(connectionCredentials).ToData(),
        };
        
        return validationPayload;
    }
}
