/*
 * Reads and writes the pipeline global parameters for a server and cluster. They are kept through
 * the user preference service rather than with any single pipeline, and both actions pass the
 * resolved credentials straight to that service.
 */
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.Parameters;
using RENLAREL.Services;
using System.Threading.Tasks;

namespace RENLAREL.Controllers.Integration.Pipeline;

[PreventNullOrEmptyArguments]
public class PipelineOptionsController : RENLARELController
{
    /// <summary>
    /// This service is the only store this controller uses for the global parameters.
    /// </summary>
    private readonly IUserPreferenceService _userPreferenceService;

    public PipelineOptionsController (IResponseService responseService, IUserPreferenceService userPreferenceService) : base (responseService)
    {
        _userPreferenceService = userPreferenceService;
    }

    [RequiresIntegrationRight]
    [HttpGet, Route ("{server}/{cluster}/parameters")]
    public async Task<ActionResult<Parameter[]>> GetPipelineGlobalParameters (string server, string cluster)
    {
        ConnectionCredentials connectionCredentials = GetConnectionCredentials (server, cluster);
        Parameter[] globalParameters =
            await _userPreferenceService.GetPipelineGlobalParameters (connectionCredentials).ConfigureAwait (false);

        return Ok (globalParameters);
    }

    [RequiresIntegrationRight]
    [HttpPost, Route ("{server}/{cluster}/parameters")]
    public async Task<ActionResult<Parameter[]>> PostPipelineGlobalParameters (string server, string cluster, [FromBody] Parameter[] globalParameters)
    {
        ConnectionCredentials connectionCredentials = GetConnectionCredentials (server, cluster);
        // The whole array from the body is handed to SetPipelineGlobalParameters in one call.
        await _userPreferenceService.SetPipelineGlobalParameters (connectionCredentials, globalParameters).ConfigureAwait (false);

        // The response echoes the request array rather than reading the stored values back.
        return Ok (globalParameters);
    }
}
