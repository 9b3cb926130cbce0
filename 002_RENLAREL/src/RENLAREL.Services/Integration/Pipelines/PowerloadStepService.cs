/*
 * Recalculates planning products through the power loader at the narrowest scope the step details
 * name: one product line, every selected product line of one factory, or every selected factory of
 * the cluster. StartStep looks up the power loader user, and ExecutePowerLoad puts it into a copy
 * of the credentials that every later call uses. Each scope first checks the user's write rights,
 * then narrows the objects through the power loader service, and finally calls RecalcProducts,
 * which recalculates products one at a time. A progress line goes to the step log after each
 * product line, factory and cluster, followed by a cancellation check.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Users;
using RENLAREL.Services.Planning.PDT.PowerLoader;
using Serilog;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.ProductLine;

namespace RENLAREL.Services.Integration.Pipelines
{
    public class PowerloadStepService : PipelineStepServiceBase<PowerloadStepDetails>
    {
        private readonly IClusterConnector _clusterConnector;
        private readonly IPowerLoaderService _powerLoaderService;
        private readonly IUserService _userService;

        public PowerloadStepService(
            IPipelineLogService pipelineLogService,
            IClusterConnector clusterConnector,
            IPowerLoaderService powerLoaderService,
            IPipelineStepLogService pipelineStepLogService,
            IUserService userService,
            IUserPreferenceService userPreferenceService)
            : base(pipelineLogService, pipelineStepLogService, userPreferenceService)
        {
            _clusterConnector = clusterConnector;
            _powerLoaderService = powerLoaderService;
            _userService = userService;
        }

        public override async Task<PipelineExecutionResult> StartStep(PipelineStep step, ConnectionCredentials connectionCredentials, string executionID, CancellationTokenSource cancellationTokenSource)
        {
            // The base call runs first, and everything after it reads the inherited
            // _connectionCredentials and _step rather than the parameters passed in.
            var executionStepResult = await base.StartStep(step, connectionCredentials, executionID, cancellationTokenSource);

            var powerLoaderUser = await _powerLoaderService.GetPowerLoaderUser(_connectionCredentials);
            // Without a configured power loader user nothing is recalculated: the result only gets
            // an error message, and ExecutionStatus is not assigned here.
            if (!string.IsNullOrEmpty(powerLoaderUser)) 
            { 
                executionStepResult.ExecutionStatus = await ExecutePowerLoad(_connectionCredentials, _step, powerLoaderUser);
            }
            else
            {
                executionStepResult.ErrorMessage = "There is no PowerLoaderUser specified in the database settings.";
            }
            return executionStepResult;
        }

        /// <summary>
        /// Returns "Success" whenever no exception escapes, including when no scope field is filled
        /// and nothing is recalculated.
        /// </summary>
        private async Task<string> ExecutePowerLoad(ConnectionCredentials connectionCredentials, PipelineStep step, string powerLoaderUser)
        {
            try
            {
                await ThrowIfCancellationRequested();

                // Only the server and cluster names are carried over, and the username becomes the
                // power loader user, so the rights checks and all recalculation calls run as that
                // user.
                var updatedConnectionCredentials = new ConnectionCredentials
                {
                    ServerName = connectionCredentials.ServerName,
                    ClusterName = connectionCredentials.ClusterName,
                    Username = powerLoaderUser
                };

                // The most specific filled combination picks the scope: Cluster, Factory and
                // ProductLine together give a single product line, Cluster and Factory give one
                // factory, and Cluster alone gives the whole cluster. A Factory or ProductLine
                // without Cluster matches no branch.
                if (!string.IsNullOrEmpty(_stepDetails.ProductLine) &&
                    !string.IsNullOrEmpty(_stepDetails.Factory) &&
                    !string.IsNullOrEmpty(_stepDetails.Cluster))
                {
                    await PowerLoadProductLine(updatedConnectionCredentials, step);
                }
                else if (!string.IsNullOrEmpty(_stepDetails.Factory) &&
                         !string.IsNullOrEmpty(_stepDetails.Cluster))
                {
                    await PowerLoadFactory(updatedConnectionCredentials, step);
                }
                else if (!string.IsNullOrEmpty(_stepDetails.Cluster))
                {
                    await PowerLoadCluster(updatedConnectionCredentials, step);
                }
                await ThrowIfCancellationRequested();
            }
            catch (Exception e)
            {
                // Cancellation is rethrown without logging, so a cancelled run is not recorded as
                // an error; any other exception is logged and then rethrown to the caller.
                if (e is not OperationCanceledException)
                {
                    Log.Error(e, "Error in Powerload: ");
                }
                throw;
            }

            return "Success";
        }

        private async Task PowerLoadCluster(ConnectionCredentials connectionCredentials, PipelineStep step)
        {
            // An empty PlanningContext asks for rights across the whole cluster, and this one list
            // is reused below to select both factories and product lines.
            var rightsInformations = await _userService.GetUserRightInformationToPlanningObjects(connectionCredentials, new PlanningContext()).ToData();

            // A single entry with exactly "Write" is enough to pass; the string comparison is
            // case-sensitive.
            var isWritable = rightsInformations.Any(info => info.UserRight == "Write");
            if (!isWritable)
            {
                throw new UnauthorizedAccessException($"You don't have permission to run a powerloading operation for a Cluster: {connectionCredentials.ClusterName}.");
            }

            var factories = await _clusterConnector.GetCollection<Factory>(connectionCredentials, "sx_pf_GET_Factories", new
            {
            }).ToData();

            // ToList materializes the selection so that its Count can go into the summary without
            // enumerating the sequence again.
            var factoriesToRecalculate = _powerLoaderService.GetFactoriesToRecalculate(rightsInformations, factories).ToList();

            foreach (var factory in factoriesToRecalculate)
            {
                var productLines = await _clusterConnector.GetCollection<ProductLine>(connectionCredentials, "sx_pf_GET_ProductLines", new
                {
                    factoryID = factory.FactoryID
                }).ToData();

                // Only the rights entries for the current factory are passed, so each factory's
                // product lines are selected against that factory's rights alone.
                var productLinesToRecalculate = _powerLoaderService.GetProductLinesToRecalculate(rightsInformations.Where(info => info.FactoryID == factory.FactoryID), productLines).ToList();

                foreach (var productLine in productLinesToRecalculate)
                {
                    var recalculateMessage = await RecalcProducts(connectionCredentials, factory.FactoryID, productLine.ProductLineID);

                    await PostPipelineStepLog(recalculateMessage ?? "", PipelineStepLogLevel.INFO);
                    await ThrowIfCancellationRequested();
                }
                
                // Skipped is fetched minus selected: with 8 product lines of which 5 are selected,
                // the message reads 5 recalculated, 3 skipped.
                var recalcMessage = $"> Factory: '{factory.FactoryID}' has been recalculated (ProductLines: {productLinesToRecalculate.Count} recalculated, {productLines.Count - productLinesToRecalculate.Count} skipped).";
                
                await PostPipelineStepLog(recalcMessage, PipelineStepLogLevel.INFO);
                await ThrowIfCancellationRequested();
            }

            // The cluster name in this message comes from the step details, not from the
            // credentials used for the calls.
            var message = $"> Cluster: '{_stepDetails.Cluster}' has been recalculated (Factories: {factoriesToRecalculate.Count} recalculated, {factories.Count - factoriesToRecalculate.Count} skipped).";
            await PostPipelineStepLog(message, PipelineStepLogLevel.INFO);
            await ThrowIfCancellationRequested();
        }

        private async Task PowerLoadFactory(ConnectionCredentials connectionCredentials, PipelineStep step)
        {
            // Rights are requested for the configured factory only, and the whole list is handed
            // to the product line selection.
            var rightsInformations = await _userService.GetUserRightInformationToPlanningObjects(connectionCredentials, new PlanningContext
            {
                Factory = _stepDetails.Factory
            }).ToData();
            var isWritable = rightsInformations.Any(info => info.UserRight == "Write");
            if (!isWritable)
            {
                throw new UnauthorizedAccessException($"You don't have permission to run a powerloading operation for a Factory: {_stepDetails.Factory}.");
            }

            var productLines = await _clusterConnector.GetCollection<ProductLine>(connectionCredentials, "sx_pf_GET_ProductLines", new
            {
                factoryID = _stepDetails.Factory
            }).ToData();
            var productLinesToRecalculate = _powerLoaderService.GetProductLinesToRecalculate(rightsInformations, productLines).ToList();

            foreach (var productLine in productLinesToRecalculate)
            {
                var recalculateMessage = await RecalcProducts(connectionCredentials, _stepDetails.Factory, productLine.ProductLineID);
                await PostPipelineStepLog(recalculateMessage ?? "", PipelineStepLogLevel.INFO);
                await ThrowIfCancellationRequested();
            }

            var message = $"> Factory: '{_stepDetails.Factory}' has been recalculated (ProductLines: {productLinesToRecalculate.Count} recalculated, {productLines.Count - productLinesToRecalculate.Count} skipped).";
            await PostPipelineStepLog(message, PipelineStepLogLevel.INFO);
            await ThrowIfCancellationRequested();
        }

        private async Task PowerLoadProductLine(ConnectionCredentials connectionCredentials, PipelineStep step)
        {
            // A single product line needs only a yes/no write check, not the rights list that the
            // wider scopes fetch.
            var hasWriteRights = await _userService.HasWriteRightsToPlanningObject(connectionCredentials, new PlanningContext
            {
                Factory = _stepDetails.Factory,
                ProductLine = _stepDetails.ProductLine
            });
            if (!hasWriteRights)
            {
                throw new UnauthorizedAccessException($"You don't have permission to run a powerloading operation for a ProductLine: {_stepDetails.ProductLine}.");
            }

            var recalculateMessage = await RecalcProducts(connectionCredentials, _stepDetails.Factory, _stepDetails.ProductLine);
            await PostPipelineStepLog(recalculateMessage ?? "", PipelineStepLogLevel.INFO);
            await ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Recalculates every product of one product line and returns a one-line summary; it never
        /// returns null.
        /// </summary>
        private async Task<string> RecalcProducts(ConnectionCredentials connectionCredentials, string factoryId, string productLineId)
        {
            var productsToRecalculate = await _clusterConnector.GetCollection<Product>(connectionCredentials, "sx_pf_GET_Products", new
            {
                factoryID = factoryId,
                productLineID = productLineId
            }).ToData();
            var recalculatedProductsCount = 0;

            // Products are recalculated one at a time, and the first failure rethrows out of the
            // loop, so the remaining products are left untouched and no summary is returned.
            foreach (var product in productsToRecalculate)
            {
                try
                {
                    await _powerLoaderService.PowerloadProduct(connectionCredentials, product);
                    recalculatedProductsCount++;
                    // Cancellation is checked here between products, after each successful
                    // recalculation.
                    await ThrowIfCancellationRequested();
                }
                catch (Exception e)
                {
                    if (e is not OperationCanceledException)
                    {
                        Log.Error(e, "Error in Powerload: ");
                    }
                    throw;
                }
            }

            // Because any failure throws, the count that reaches this line equals the number of
            // products fetched.
            return $"> Factory: '{factoryId}' => ProductLine: '{productLineId}' with {recalculatedProductsCount} product(s) has been recalculated.";
        }
    }
}
