/*
 * Loads process log entries through the cluster connector by calling system.spGET_ProcessLog with
 * Top set to 1000. The entries are returned oldest first.
 */
using RENLAREL.Models;
using RENLAREL.Models.Tables;
using Serilog;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;

namespace RENLAREL.Services.Integration
{
    public class ProcessLogService : IProcessLogService
    {
        private readonly IClusterConnector _clusterConnector;

        public ProcessLogService(IClusterConnector clusterConnector)
        {
            _clusterConnector = clusterConnector;
        }

        public async Task<List<ProcessLog>> GetAllProcessLogs(ConnectionCredentials connectionCredentials)
        {
            // Sorting happens in memory after the fetch, so the rows the procedure returns come
            // back in ascending Timestamp order whatever order the procedure used.
            var processLogs = (await _clusterConnector.GetCollection<ProcessLog>(connectionCredentials, operation: "system.spGET_ProcessLog", parameters: new { Top = 1000 })).Data
                .OrderBy(pl => pl.Timestamp).ToList();

            return processLogs;
        }
    }
}
