/*
 * Sends flex action requests for a planning location to stored procedures through the cluster
 * connector, and answers access questions through the user service. The three read methods send
 * the same eight parameters from a GetFlexAction model to different procedures and return rows as
 * name-to-value dictionaries. The post method sends the same location fields but swaps the search
 * string for a flex parameter. The access checks look only at factory and product line.
 */
using RENLAREL.Models;
using RENLAREL.Models.FlexAction;
using RENLAREL.Models.Planning;

namespace RENLAREL.Services.Planning;

public class FlexActionService : IFlexActionService
{
    private readonly IClusterConnector _clusterConnector;
    private readonly IUserService _userService;

    public FlexActionService(IClusterConnector clusterConnector, IUserService userService)
    {
        _clusterConnector = clusterConnector;
        _userService = userService;
    }

    public async Task<GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, object>>>> GetFlexAction
        (ConnectionCredentials connectionCredentials, GetFlexAction model)
    {
        // GetDyn returns rows untyped, with each column name mapped to its value, so callers must
        // know the procedure's column set.
        var result = await _clusterConnector.GetDyn(connectionCredentials,
            "sx_pf_GET_FlexAction",
            new
            {
                factoryId = model.FactoryID,
                productLineId = model.ProductLineID,
                productId = model.ProductID,
                valueSeriesId = model.ValueSeriesID,
                timeId = model.TimeID,
                globalAttributeNumber = model.GlobalAttributeNumber,
                pageType = model.PageType,
                searchString = model.SearchString
            });

        return result;
    }

    public async Task<ExecuteSqlCommandResult> PostFlexAction(ConnectionCredentials connectionCredentials,
        PostFlexAction model)
    {
        // Same location fields as the read methods, but the payload travels in flexParameter
        // instead of a search string.
        var result = await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_POST_FlexAction",
            new
            {
                factoryId = model.FactoryID,
                productLineId = model.ProductLineID,
                productId = model.ProductID,
                valueSeriesId = model.ValueSeriesID,
                timeId = model.TimeID,
                globalAttributeNumber = model.GlobalAttributeNumber,
                pageType = model.PageType,
                flexParameter = model.FlexParameter
            });

        return result;
    }

    public async Task<GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, object>>>> FlexSearch
        (ConnectionCredentials connectionCredentials, GetFlexAction model)
    {
        // Same parameters as GetFlexAction, sent to the list procedure instead.
        var result = await _clusterConnector.GetDyn(connectionCredentials,
            "sx_pf_GET_FlexList",
            new
            {
                factoryId = model.FactoryID,
                productLineId = model.ProductLineID,
                productId = model.ProductID,
                valueSeriesId = model.ValueSeriesID,
                timeId = model.TimeID,
                globalAttributeNumber = model.GlobalAttributeNumber,
                pageType = model.PageType,
                searchString = model.SearchString
            });

        return result;
    }

    public async Task<GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, object>>>> FlexDrill
        (ConnectionCredentials connectionCredentials, GetFlexAction model)
    {
        // Same parameters again, sent to the drill procedure. The three reads differ only in
        // procedure name.
        var result = await _clusterConnector.GetDyn(connectionCredentials,
            "sx_pf_GET_FlexDrill",
            new
            {
                factoryId = model.FactoryID,
                productLineId = model.ProductLineID,
                productId = model.ProductID,
                valueSeriesId = model.ValueSeriesID,
                timeId = model.TimeID,
                globalAttributeNumber = model.GlobalAttributeNumber,
                pageType = model.PageType,
                searchString = model.SearchString
            });

        return result;
    }

    public async Task<bool> HasAccessToGetFlexAction(ConnectionCredentials connectionCredentials, GetFlexAction model)
    {
        // Asks for write rights even though this guards a read, and scopes the check to factory
        // and product line only. Product, value series, time and page type play no part. If the
        // model itself is null, the null-conditional access passes null IDs to the user service.
        var result =
            await _userService.HasWriteRightsToPlanningObject(connectionCredentials,
                new PlanningContext { Factory = model?.FactoryID, ProductLine = model?.ProductLineID });

        return result;
    }

    public async Task<bool> HasAccessToPostFlexAction(ConnectionCredentials connectionCredentials, PostFlexAction model)
    {
        // Same rule as the read check, applied to a post model.
        var result =
            await _userService.HasWriteRightsToPlanningObject(connectionCredentials,
                new PlanningContext { Factory = model?.FactoryID, ProductLine = model?.ProductLineID });

        return result;
    }
}
