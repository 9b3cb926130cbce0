/*
 * Exposes four POST endpoints that run flex actions against a cluster: fetching, posting,
 * searching and drilling, each taking a model from the request body. Every action builds
 * credentials from the route's server and cluster and asks the flex action service whether the
 * caller may run the model. If not, it returns 403; otherwise it wraps the service result with
 * RenlarelResponse. The three read-style endpoints share one access check,
 * HasAccessToGetFlexAction, and one model type, GetFlexAction, while posting has its own check and
 * model.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.Controllers;
using RENLAREL.Models.FlexAction;
using RENLAREL.Services;
using RENLAREL.Services.Planning;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENLAREL.Controllers.Planning;

public class FlexActionController(IResponseService responseService, IFlexActionService flexActionService)
    : RENLARELController(responseService)
{
    private readonly IFlexActionService _flexActionService = flexActionService;

    /// <summary>
    /// The attribute names server and cluster as the arguments it guards on each action here.
    /// </summary>
    [HttpPost]
    [PreventNullOrEmptyArguments("server", "cluster")]
    [Route("{server}/{cluster}/flex-action/get")]
    public async Task<ActionResult<RenlarelHttpResponse<System.Collections.Generic.IReadOnlyCollection<IDictionary<string, object>>>>> FlexAction(string server, string cluster, [FromBody] GetFlexAction model)
    {
        var credentials = GetConnectionCredentials(server, cluster);

        // Access is checked before any data call, so a denied request never reaches GetFlexAction.
        var hasAccess = await _flexActionService.HasAccessToGetFlexAction(credentials, model);
        if (!hasAccess)
        {
            return Forbid();
        }

        var result = await _flexActionService.GetFlexAction(credentials, model);
        return RenlarelResponse(result);
    }

    [HttpPost]
    [PreventNullOrEmptyArguments("server", "cluster")]
    [Route("{server}/{cluster}/flex-action/post")]
    public async Task<ActionResult<RenlarelHttpResponse>> PostFlexAction(string server, string cluster, [FromBody] PostFlexAction model)
    {
        var credentials = GetConnectionCredentials(server, cluster);

        // Posting uses its own access check on the PostFlexAction model, separate from the one
        // used for reads.
        var hasAccess = await _flexActionService.HasAccessToPostFlexAction(credentials, model);
        if (!hasAccess)
        {
            return Forbid();
        }

        var result = await _flexActionService.PostFlexAction(credentials, model);
        return RenlarelResponse(result);
    }

    [HttpPost]
    [PreventNullOrEmptyArguments("server", "cluster")]
    [Route("{server}/{cluster}/flex-search")]
    public async Task<ActionResult<RenlarelHttpResponse<System.Collections.Generic.IReadOnlyCollection<IDictionary<string, object>>>>> FlexSearch(string server, string cluster, [FromBody] GetFlexAction model)
    {
        var credentials = GetConnectionCredentials(server, cluster);
        // Search reuses the read access check, so any model that may be fetched may also be
        // searched.
        var hasAccess = await _flexActionService.HasAccessToGetFlexAction(credentials, model);
        if (!hasAccess)
        {
            return Forbid();
        }

        var result = await _flexActionService.FlexSearch(credentials, model);
        return RenlarelResponse(result);
    }

    [HttpPost]
    [PreventNullOrEmptyArguments("server", "cluster")]
    [Route("{server}/{cluster}/flex-drill")]
    public async Task<ActionResult<RenlarelHttpResponse<System.Collections.Generic.IReadOnlyCollection<IDictionary<string, object>>>>> FlexDrill(string server, string cluster, [FromBody] GetFlexAction model)
    {
        var credentials = GetConnectionCredentials(server, cluster);
        // Drill is gated by the same read check as fetch and search before FlexDrill runs.
        var hasAccess = await _flexActionService.HasAccessToGetFlexAction(credentials, model);
        if (!hasAccess)
        {
            return Forbid();
        }

        var result = await _flexActionService.FlexDrill(credentials, model);
        return RenlarelResponse(result);
    }
}
