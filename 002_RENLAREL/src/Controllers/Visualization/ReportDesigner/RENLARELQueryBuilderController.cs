/*
 * Exposes the DevExpress query builder endpoint under a route with server and cluster segments. It
 * requires an authenticated user and is hidden from API explorer listings.
 */
using DevExpress.AspNetCore.Reporting.QueryBuilder.Native.Services;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace RENLAREL.Controllers.Visualization.ReportDesigner;

[Authorize]
[ApiExplorerSettings(IgnoreApi = true)]
[Route("api/ReportDesigner/{server}/{cluster}/DXXQB")]
public class RENLARELQueryBuilderController : DevExpress.AspNetCore.Reporting.QueryBuilder.QueryBuilderController
{
    public RENLARELQueryBuilderController(IQueryBuilderMvcControllerService controllerService) : base(controllerService)
    {

    }

    [Authorize]
    public override Task<IActionResult> Invoke()
    {
        // Adds no behaviour of its own and only delegates to the base handler.
        return base.Invoke();
    }
}
