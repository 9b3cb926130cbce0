using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Services;

namespace RENLAREL.Controllers.Ping
{
    /// <summary>
    /// Needs no service beyond the base one. AllowAnonymous lets Get answer without credentials as
    /// a liveness check.
    /// </summary>
    public class PingController : RENLARELController
    {
        public PingController(IResponseService responseService) : base(responseService)
        {
        }

        /// <summary>
        /// Simple API call to check if the server is running.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        public ActionResult Get()
        {
            return Ok();
        }
    }
}
