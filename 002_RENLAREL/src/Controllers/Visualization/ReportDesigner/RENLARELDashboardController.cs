using DevExpress.DashboardWeb;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace RENLAREL.Controllers.Visualization.ReportDesigner;

[Authorize]
[ApiExplorerSettings(IgnoreApi = true)]
[Route("api/Dashboard/{server}/{cluster}")]
public class RENLARELDashboardController : DevExpress.DashboardAspNetCore.DashboardController
{
    public RENLARELDashboardController(DashboardConfigurator configurator) : base(configurator)
    {
    }
}
