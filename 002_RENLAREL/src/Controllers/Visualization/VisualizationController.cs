/*
 * Stores and serves one HTML page per server and cluster, kept as a user preference setting under
 * a fixed key. Any caller that reaches the controller may read the page, but only a database
 * administrator may overwrite it. Both actions build connection credentials from the route's
 * server and cluster values.
 */
using Microsoft.AspNetCore.Mvc;

using RENLAREL.Extensions.StoredProcedures;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Visualization;
using RENLAREL.Services;

namespace RENLAREL.Controllers.Visualization;

[PreventNullOrEmptyArguments]
public class VisualizationController : RENLARELController
{
    /// <summary>
    /// Setting key shared by the read and write actions, so pages saved under a different key are
    /// not found.
    /// </summary>
    private const string VisualizationHTMLPageName = "Visualization_Html_Page";

    private readonly IUserService _userService;
    private readonly IUserPreferenceService _userPreferenceService;

    public VisualizationController(
        IResponseService responseService,
        IUserService userService,
        IUserPreferenceService userPreferenceService) : base(responseService)
    {
        _userService = userService;
        _userPreferenceService = userPreferenceService;
    }

    [HttpGet("{server}/{cluster}")]
    public async Task<ActionResult<string>> GetVisualizationPage(string server, string cluster)
    {
        ConnectionCredentials connectionCredentials = GetConnectionCredentials(server, cluster);

        // Returns an empty string when no page has been saved yet.
        string content = await _userPreferenceService.GetJSONSetting<string>(connectionCredentials, VisualizationHTMLPageName, string.Empty);

        return content;
    }

    [HttpPost("{server}/{cluster}")]
    public async Task<IActionResult> SaveVisualizationPage(string server, string cluster, [FromBody] HtmlPageModel htmlPage)
    {
        ConnectionCredentials connectionCredentials = GetConnectionCredentials(server, cluster);

        bool result = await _userService.IsDatabaseAdmin(connectionCredentials);
        // Callers who are not administrators get 401 and nothing is written.
        if (!result)
        {
            return Unauthorized();
        }

        await _userPreferenceService.SetJSONSetting(connectionCredentials, VisualizationHTMLPageName, htmlPage.content);

        return Ok();
    }
}
