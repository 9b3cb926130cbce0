/*
 * Returns the ODBC data source names registered for the current user and for the system, taken
 * from the ODBC service. Each available scope becomes one entry labelled "User" or "System" that
 * holds its name-to-value map.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Services;
using RENLAREL.Models.Integration.Odbc;
using RENLAREL.Services.Integration.DataSources;

namespace RENLAREL.Controllers.Integration.DataSources
{
    public class OdbcDataSourceController(IResponseService responseService, IOdbcService odbcService)
        : RENLARELController(responseService)
    {
        private readonly IOdbcService _odbcService = odbcService;

        /// <summary>
        /// Gets list of all registered system and user DSNs.
        /// </summary>
        /// <returns>List of registered user and system DSNs.</returns>
        [HttpGet]
        [Route("user-dsns")]
        public IActionResult GetListOfUserDSN()
        {
            List<OdbcDataSourceName> odbcDataSources = new();
            IDictionary<string, string> userDsns = _odbcService.GetListOfUserDNS();
            IDictionary<string, string> systemDsns = _odbcService.GetListOfSystemDNS();
            // The request fails only when both lookups return null. If just one succeeds, the
            // response holds only that group, so the list has one or two entries.
            if (userDsns == null && systemDsns == null)
            {
                return BadRequest("Could not retrieve the Data Source Name list from the system registry.");
            }
            if (userDsns != null)
            {
                odbcDataSources.Add(new OdbcDataSourceName
                {
                    Type = "User",
                    RegisteredDSNs = userDsns
                });
            }
            if (systemDsns != null)
            {
                odbcDataSources.Add(new OdbcDataSourceName
                {
                    Type = "System",
                    RegisteredDSNs = systemDsns
                });
            }
            return Ok(odbcDataSources);
        }
    }
}
