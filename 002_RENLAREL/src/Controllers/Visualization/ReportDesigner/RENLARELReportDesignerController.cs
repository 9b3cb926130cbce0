/*
 * Exposes the DevExpress report designer endpoint under a route with server and cluster segments.
 * It requires an authenticated user and is hidden from API explorer listings.
 */
using DevExpress.AspNetCore.Reporting.ReportDesigner.Native.Services;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace RENLAREL.Controllers.Visualization.ReportDesigner;

[Authorize]
[ApiExplorerSettings(IgnoreApi = true)]
[Route("api/ReportDesigner/{server}/{cluster}/DXXRD")]
public class RENLARELReportDesignerController : DevExpress.AspNetCore.Reporting.ReportDesigner.ReportDesignerController
{
    public RENLARELReportDesignerController(IReportDesignerMvcControllerService controllerService) : base(controllerService)
    {
    }

    public override Task<IActionResult> Invoke()
    {
        // Only forwards to the base handler, and the class-level Authorize attribute covers this
        // action.
        return base.Invoke();
    }
}
