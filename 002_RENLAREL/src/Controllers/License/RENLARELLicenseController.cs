/*
 * Reports licence information and licence check errors. Only the information endpoint carries the
 * application administrator attribute; the validate endpoints have no authorization attribute
 * here. A check can run without a database, for one database, or for every non-static database
 * listed in a posted DatabaseServer, and that last case reuses the single-database action once per
 * database in sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.License;
using RENLAREL.Services;
using RENLAREL.Services.License;

namespace RENLAREL.Controllers.License
{
    public class RENLARELLicenseController : RENLARELController
    {
        private readonly IOCTLicenseService _renlarelLicenseService;

        public RENLARELLicenseController(IResponseService responseService, IOCTLicenseService renlarelLicenseService) : base(responseService)
        {
            _renlarelLicenseService = renlarelLicenseService;
        }

        [HttpGet]
        [RequiresApplicationAdministratorRight]
        public async Task<ActionResult<RENLAREL.Models.License.RENLARELLicense>> GetRENLARELLicenseInformation()
        {
            return await _renlarelLicenseService.GetRENLARELLicenseInformation();
        }

        [HttpGet]
        [Route("validate")]
        public async Task<ActionResult<List<RENLARELLicenseCheckErrors>>> GetRENLARELLicenseCheckState()
        {
            // Passes null credentials so the check is not tied to any server or cluster.
            return await _renlarelLicenseService.CheckRENLARELLicense(null);
        }

        [HttpGet]
        [Route("validate/{server}/{cluster}")]
        public async Task<ActionResult<List<RENLARELLicenseCheckErrors>>> GetRENLARELLicenseCheckStateForDatabase(string server, string cluster)
        {
            ConnectionCredentials credentials = GetConnectionCredentials(server, cluster);

            return await _renlarelLicenseService.CheckRENLARELLicense(credentials);
        }

        [HttpPost]
        [Route("validate/{server}")]
        public async Task<ActionResult<List<RENLARELLicenseDatabaseCheckResult>>> GetRENLARELLicenseCheckStateForDatabaseServer(string server, [FromBody] DatabaseServer databaseServer)
        {
            List<RENLARELLicenseDatabaseCheckResult> checkResults = new List<RENLARELLicenseDatabaseCheckResult>();

            // Databases whose Visibility is Static are left out; three registered databases with
            // one static give two results.
            IEnumerable<DatabaseDefinition> databases = databaseServer.RegisteredDatabases.Where(database => database.Visibility != DatabaseVisibility.Static);

            foreach (DatabaseDefinition database in databases)
            {
                // Calls the action method directly with the database name as the cluster, so each
                // check runs against that database on the given server. Value reads the list from
                // the ActionResult, and the null-conditional keeps a missing result from throwing.
                List<RENLARELLicenseCheckErrors> validationResult = (await GetRENLARELLicenseCheckStateForDatabase(server, database.Name))?.Value;
                RENLARELLicenseDatabaseCheckResult checkResult = new RENLARELLicenseDatabaseCheckResult()
                {
                    DatabaseServer = server,
                    Database = database.Name,
                    CheckResult = validationResult
                };
                
                checkResults.Add(checkResult);
            }
            
            // Results come back in the order of RegisteredDatabases, one entry for each database
            // that was checked.
            return checkResults;
        }
    }
}
