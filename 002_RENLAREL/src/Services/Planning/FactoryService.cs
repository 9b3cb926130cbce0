/*
 * Wraps a cluster's factory stored procedures. Each public method packs its arguments into an
 * anonymous parameter object and passes it, with the caller's connection credentials, to the
 * injected cluster connector, returning the connector's result unchanged. Reads come back as typed
 * results and writes as command results. Create, copy and move first run a shared check that
 * rejects a target ID with special characters or one already used by a listed factory, so those
 * procedures only run for a new ID.
 */
using RENLAREL.Exceptions;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Planning;


namespace RENLAREL.Services.Planning
{
    public class FactoryService : IFactoryService
    {
        /// <summary>
        /// Marker that CreateFactory passes for every field other than ID and short name.
        /// PostFactory never sends it and sends empty strings for null fields instead.
        /// </summary>
        private const string PreventOverrideFlagValue = "<#NV>";

        private readonly IClusterConnector _clusterConnector;

        public FactoryService(IClusterConnector clusterConnector)
        {
            this._clusterConnector = clusterConnector;
        }

        public async Task<GetStoredProcedureResult<Factory>> GetFactory(ConnectionCredentials connectionCredentials,
            string factoryId)
        {
            var result =
                await _clusterConnector.Get<Factory>(connectionCredentials, "sx_pf_GET_Factory", new { factoryId });

            return result;
        }

        public async Task<GetStoredProcedureResult<IReadOnlyCollection<Factory>>> GetFactories(
            ConnectionCredentials connectionCredentials)
        {
            var result =
                await _clusterConnector.GetCollection<Factory>(connectionCredentials, "sx_pf_GET_Factories",
                    new { });

            return result;
        }

        public async Task<GetStoredProcedureResult<IReadOnlyCollection<Factory>>> GetEditableFactories(
            ConnectionCredentials connectionCredentials)
        {
            // Keeps only factories whose Right is exactly "Write". The comparison is ordinal, so a
            // value of "write" or "Write " would be left out.
            var result =
                await GetFactories(connectionCredentials)
                    .Where(factory => factory.Right == "Write");

            return result;
        }

        public async Task<ExecuteSqlCommandResult> CreateFactory(ConnectionCredentials connectionCredentials,
            AddFactoryModel model)
        {
            // Runs before the insert, so an invalid or taken target ID throws a RenlarelException
            // and sx_pf_POST_Factory is never called.
            await ValidateFactoryCreation(connectionCredentials, model.TargetFactoryID);

            // Only ID and ShortName can be filled
            var result = await _clusterConnector.ExecuteAsync(connectionCredentials,
                "sx_pf_POST_Factory",
                new
                {
                    factoryId = model.TargetFactoryID,
                    nameShort = model.TargetFactoryName,
                    nameLong = PreventOverrideFlagValue,
                    commentUser = PreventOverrideFlagValue,
                    commentDev = PreventOverrideFlagValue,
                    responsiblePerson = PreventOverrideFlagValue,
                    imageName = PreventOverrideFlagValue,
                });

            return result;
        }

        public async Task<ExecuteSqlCommandResult> CopyFactory(ConnectionCredentials connectionCredentials,
            AddFactoryModel model)
        {
            await ValidateFactoryCreation(connectionCredentials, model.TargetFactoryID);

            // Only the source ID, target ID and the target's short name go to the procedure. No
            // long name, comments or other fields are passed for the copy.
            var result = await _clusterConnector.ExecuteAsync(connectionCredentials,
                "sx_pf_COPY_Factory",
                new
                {
                    sourceFactoryId = model.SourceFactoryID,
                    targetFactoryId = model.TargetFactoryID,
                    targetShortName = model.TargetFactoryName
                });

            return result;
        }

        public async Task<ExecuteSqlCommandResult> MoveFactory(ConnectionCredentials connectionCredentials,
            MoveFactoryModel model)
        {
            // Only the target ID is checked here, and a move onto an ID that already exists is
            // refused. The source ID is passed through as given.
            await ValidateFactoryCreation(connectionCredentials, model.TargetFactoryID);

            var result = await _clusterConnector.ExecuteAsync(connectionCredentials,
                "sx_pf_MOVE_Factory",
                new
                {
                    sourceFactoryId = model.SourceFactoryID,
                    targetFactoryId = model.TargetFactoryID,
                });

            return result;
        }

        public async Task<ExecuteSqlCommandResult> PostFactory(ConnectionCredentials connectionCredentials,
            Factory factory)
        {
            // Unlike CreateFactory, every null text field becomes an empty string rather than the
            // marker, so the model's full set of values is sent.
            var result = await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_POST_Factory", new
            {
                factoryId = factory.FactoryID,
                nameShort = factory.NameShort ?? string.Empty,
                nameLong = factory.NameLong ?? string.Empty,
                commentUser = factory.CommentUser ?? string.Empty,
                commentDev = factory.CommentDev ?? string.Empty,
                responsiblePerson = factory.ResponsiblePerson ?? string.Empty,
                imageName = factory.ImageName ?? string.Empty
            });

            return result;
        }

        public async Task<ExecuteSqlCommandResult> DeleteFactory(ConnectionCredentials connectionCredentials,
            string factoryId)
        {
            var result = await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_DELETE_Factory",
                new { factoryId });

            return result;
        }

        public async Task<ExecuteSqlCommandResult> PostTemplate(ConnectionCredentials connectionCredentials,
            Template template)
        {
            // The flag comparison turns the flag into 0 or 1: true gives 1, while false or null
            // both give 0.
            var result = await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_POST_Template", new
            {
                factoryId = template.FactoryID,
                productLineId = template.ProductLineID,
                productId = template.ProductID,
                templateFactoryId = template.TemplateFactoryID,
                templateProductLineId = template.TemplateProductLineID,
                templateProductId = template.TemplateProductID,
                compareByNameInsteadOfIDFlag = template.CompareByNameInsteadOfIDFlag == true ? 1 : 0
            });

            return result;
        }

        public async Task<ExecuteSqlCommandResult> PostTemplateAll(ConnectionCredentials connectionCredentials,
            TemplateAll templateAll)
        {
            // Takes a template name to search for instead of a single target product ID. The flag
            // is mapped to 0 or 1 as in PostTemplate.
            var result = await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_POST_Template_All", new
            {
                factoryId = templateAll.FactoryID,
                productLineId = templateAll.ProductLineID,
                searchTemplateName = templateAll.SearchTemplateName,
                templateFactoryId = templateAll.TemplateFactoryID,
                templateProductLineId = templateAll.TemplateProductLineID,
                templateProductId = templateAll.TemplateProductID,
                compareByNameInsteadOfIDFlag = templateAll.CompareByNameInsteadOfIDFlag == true ? 1 : 0
            });

            return result;
        }

        /// <summary>
        /// Throws instead of returning a result, so callers stop before any write is attempted.
        /// </summary>
        private async Task ValidateFactoryCreation(ConnectionCredentials connectionCredentials, string targetFactoryID)
        {
            if (targetFactoryID.ContainsSpecialCharacters())
            {
                throw new RenlarelException("Target Factory ID contains special characters");
            }

            // Loads the whole factory list on each call. The lookup uses ordinal equality, so with
            // "F1" stored, "F1" is rejected but "f1" passes this check.
            var data = await GetFactories(connectionCredentials).ToData();
            if (data.Any(e => e.FactoryID == targetFactoryID))
            {
                throw new RenlarelException($"Factory with ID: \"{targetFactoryID}\" already exist.");
            }
        }
    }
}
