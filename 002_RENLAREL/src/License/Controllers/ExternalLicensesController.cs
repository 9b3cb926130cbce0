using Microsoft.AspNetCore.Mvc;
using RENLAREL.Models;
using RENLAREL.Services;
using RENLAREL.Services.License;

namespace RENLAREL.Controllers.License
{
    /// <summary>
    /// Thin pass-through over IExternalLicensesService; each action returns the service value
    /// directly as the response body, with no server or cluster involved.
    /// </summary>
    public class ExternalLicensesController : RENLARELController
    {
        private readonly IExternalLicensesService _externalLicensesService;

        public ExternalLicensesController(IExternalLicensesService externalLicensesService, IResponseService responseService) : base(responseService)
        {
            _externalLicensesService = externalLicensesService;
        }

        /// <summary>
        /// Returns the flexmonster license string
        /// </summary>
        [HttpGet]
        [Route("flexmonster")]
        public ActionResult<string> GetFlexmonsterLicense()
        {
            // The implicit conversion from string to ActionResult<string> makes the service value
            // the 200 response body.
            return _externalLicensesService.GetFlexmonsterLicense();
        }

        /// <summary>
        /// Returns boolean indicating the presence of a flexmonster license
        /// </summary>
        [HttpGet]
        [Route("flexmonster/check")]
        public ActionResult<bool> HasFlexmonsterLicense()
        {
            return _externalLicensesService.HasFlexmonsterLicense();
        }
        /// <summary>
        /// Returns boolean indicating the presence of a wellano erp connector license
        /// </summary>
        [HttpGet]
        [Route("wellanoERPConnect/check")]
        public ActionResult<bool> HasWellanoERPConnectLicense()
        {
            return _externalLicensesService.HasWellanoERPConnectLicense();
        }
    }
}
