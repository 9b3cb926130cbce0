/*
 * Determines which modules apply to a database for a given source system and source type.
 * GetModules reads local source systems from the connector service or from the repository
 * connector, depending on a user preference. It keeps that system's modules whose names appear
 * among the activated logic index entries, then adds the repository's unsupported installed
 * modules. The merged list is ordered with officially supported modules first, then by name, with
 * one module per name.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration;
using RENLAREL.Models.Tables;
using RENLAREL.Services.DatabaseSettings;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RENLAREL.Services.Integration
{
    public class SolutionService : ISolutionService
    {
        private readonly IRepositoryConnector _repositoryConnector;
        private readonly IUserPreferenceService _userPreferenceService;
        private readonly IConnectorService _connectorService;
        private readonly IClusterConnector _clusterConnector;

        public SolutionService(IRepositoryConnector repositoryConnector, IUserPreferenceService userPreferenceService, IConnectorService connectorService, IClusterConnector clusterConnector)
        {
            _repositoryConnector = repositoryConnector;
            _userPreferenceService = userPreferenceService;
            _connectorService = connectorService;
            _clusterConnector = clusterConnector;
        }

        /// <summary>
        /// Returns the modules, that are activated on the database
        /// </summary>
        public async Task<List<Module>> GetModules(ConnectionCredentials connectionCredentials, string sourceSystem, string sourceType)
        {
            List<Module> modules = null;

            try
            {
                // The preference decides whether source systems come from the database-backed
                // connector service or from the repository connector.
                var useDatabaseConnectors = _userPreferenceService.IsStoringConnectorsInDatabaseEnabled(connectionCredentials);
                IEnumerable<SourceSystem> localSystems;
                if (useDatabaseConnectors)
                {
                    localSystems = await _connectorService.GetLocalSourceSystems(connectionCredentials);
                }
                else
                {
                    localSystems = _repositoryConnector.GetAllLocalSourceSystems(connectionCredentials.ServerName, connectionCredentials.ClusterName);
                }

                // Matches the source system on exact short name and source type. If no system
                // matches, it yields an empty module list rather than null.
                var allModules = localSystems.FirstOrDefault(s => s.ShortName == sourceSystem && s.SourceType == sourceType)?.Modules ?? new List<Module>();
                var activatedModules = _clusterConnector.Get<TLogicIndexEntry>(connectionCredentials, storedProcedureName: "system.spGET_LogicIndexItems", parameters: new { }).ToList();

                // With no activated entries the method returns an empty list, so unsupported
                // installed modules are not included either.
                if (activatedModules == null || activatedModules.Count == 0)
                {
                    return new List<Module>();
                }

                // A module is kept when some activated entry's ModuleID equals its Name.
                var moduleListAccordingActivatedModules = allModules
                    .Where(module => activatedModules.Any(activatedModule => activatedModule.ModuleID == module.Name));

                var unsupportedInstalledModules = GetInstalledModules(connectionCredentials);

                // Sorting runs before DistinctBy, which keeps the first item per name. So if a
                // supported and an unsupported "Sales" module both appear, the supported one,
                // sorted first because true comes before false in descending order, is kept.
                modules = moduleListAccordingActivatedModules.Concat(unsupportedInstalledModules)
                    .OrderByDescending(module => module.IsOfficiallySupported)
                    .ThenBy(module => module.Name)
                    .DistinctBy(module => module.Name)
                    .ToList();
            }
            catch (System.Exception ex)
            {
                // Only the message is logged, and the method then returns null rather than an
                // empty list, so callers must handle null.
                Serilog.Log.Error($"Error in method GetModules(): " + ex.Message);
            }

            return modules;
        }

        /// <summary>
        /// Returns installed unsupported modules
        /// </summary>
        public List<Module> GetInstalledModules(ConnectionCredentials connectionCredentials)
        {
            // A null result from the repository becomes an empty list, so the Concat in GetModules
            // always has a sequence to append.
            return _repositoryConnector.GetAllLocalUnsupportedBaseModules(connectionCredentials) ?? new List<Module>();
        }
    }
}
