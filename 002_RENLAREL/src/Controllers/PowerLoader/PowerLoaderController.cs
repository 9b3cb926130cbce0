/*
 * Runs "powerloading", a recalculation of every product, for a whole cluster, a single factory or
 * a single product line, and streams progress text to the HTTP response as it goes. Each endpoint
 * first calls PreparePowerloading, which builds credentials from the route values and the
 * signed-in user's name and checks that powerloading is allowed. It then checks write rights and
 * lets IPowerLoaderService pick which factories or product lines to process. RecalcProducts
 * recalculates the products of one product line and returns a text block. All rejections go
 * through LogErrorMessage before any streamed output starts, because the 400 status can only be
 * set while the response body is still untouched.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Extensions;
using RENLAREL.Filters.Action;
using RENLAREL.Filters.Authorization;
using RENLAREL.Models;
using RENLAREL.Models.Planning;
using RENLAREL.Services;
using RENLAREL.Services.Planning.PDT.PowerLoader;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace RENLAREL.Controllers.PowerLoader
{
    [Route("[controller]")]
    [PreventNullOrEmptyArguments]
    [TypeFilter(typeof(PowerloadingAuthorizationFilter))]
    public class PowerLoaderController : Controller
    {
        private readonly IClusterConnector _clusterConnector;
        private readonly IPowerLoaderService _powerLoaderService;
        private readonly IUserService _userService;

        private readonly string _powerloadingMessage =
            "Powerloading was started. Keep this window open to see the result - but you can close the tab, it does not stop powerloading process.";

        public PowerLoaderController(
            IClusterConnector clusterConnector,
            IPowerLoaderService powerLoaderService,
            IUserService userService
        )
        {
            _clusterConnector = clusterConnector;
            _powerLoaderService = powerLoaderService;
            _userService = userService;
        }

        /// <summary>
        /// Local server time in day.month.year 24-hour form, used as the prefix of every progress
        /// and error line.
        /// </summary>
        public string CurrentTimestamp => DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");

        [HttpGet]
        [Route("{server}/{cluster}")]
        public async Task PowerLoadCluster(string server, string cluster)
        {
            // A null result means PreparePowerloading has already written a 400 response, so the
            // endpoint only returns.
            var connectionCredentials = await PreparePowerloading(server, cluster);
            if (connectionCredentials == null)
            {
                return;
            }

            // An empty PlanningContext asks for rights across the whole cluster. The list serves
            // both the write check below and the later filtering of factories and product lines.
            var rightsInformations = await _userService.GetUserRightInformationToPlanningObjects(connectionCredentials, new PlanningContext()).ToData();

            // One "Write" entry anywhere in the cluster is enough to go on. The comparison is
            // exact and case-sensitive, and narrowing to the permitted objects is left to the
            // service filters.
            var existsWriteRight = rightsInformations.Any(info => info.UserRight == "Write");
            if (!existsWriteRight)
            {
                await LogErrorMessage("You don't have permission to run a powerloading operation for a Cluster: " + cluster + ".");
                return;
            }

            // All factories are loaded, not just the permitted ones, so that the skipped count in
            // the summary can be computed as total minus selected.
            var factories = await _clusterConnector.GetCollection<Factory>(connectionCredentials, "sx_pf_GET_Factories", new { }).ToData();
            var factoriesToRecalculate = _powerLoaderService.GetFactoriesToRecalculate(rightsInformations, factories).ToList();

            // The writer is created only after every rejection path, since flushing it starts the
            // response and fixes the status code.
            await using var writer = new StreamWriter(Response.Body, Encoding.UTF8);
            await WritePowerloadInfo(writer);

            foreach (var factory in factoriesToRecalculate)
            {
                // Product lines are fetched per factory, and the rights list is narrowed to this
                // factory's ID so that entries for other factories cannot select its lines.
                var productLines = await _clusterConnector.GetCollection<Models.Planning.ProductLine.ProductLine>(connectionCredentials,
                    "sx_pf_GET_ProductLines", new { factory.FactoryID }).ToData();

                var productLinesToRecalculate = _powerLoaderService
                    .GetProductLinesToRecalculate(rightsInformations.Where(info => info.FactoryID == factory.FactoryID), productLines)
                    .ToList();

                foreach (var productLine in productLinesToRecalculate)
                {
                    var powerloadMessage = await RecalcProducts(connectionCredentials, factory.FactoryID, productLine.ProductLineID);
                    // Flushing after each product line lets the client see progress during a long
                    // run instead of waiting for the whole cluster.
                    await writer.WriteLineAsync(powerloadMessage);
                    await writer.FlushAsync();
                }

                // Skipped means loaded but not selected. For example, with 5 product lines of
                // which 3 are selected, this prints "3 recalculated, 2 skipped".
                await writer.WriteLineAsync(
                    $"> {CurrentTimestamp} => Factory: '{factory.FactoryID}' has been recalculated (ProductLines: {productLinesToRecalculate.Count} recalculated, {productLines.Count - productLinesToRecalculate.Count} skipped).");
                await writer.FlushAsync();
            }

            await writer.WriteAsync(
                $"> {CurrentTimestamp} => Cluster: '{cluster}' has been recalculated (Factories: {factoriesToRecalculate.Count} recalculated, {factories.Count - factoriesToRecalculate.Count} skipped).");
            await writer.FlushAsync();
        }

        [HttpGet]
        [Route("{server}/{cluster}/{factoryId}")]
        public async Task PowerLoadFactory(string server, string cluster, string factoryId)
        {
            var connectionCredentials = await PreparePowerloading(server, cluster);
            if (connectionCredentials == null)
            {
                return;
            }

            // Rights are requested with the factory set in the context, so the list passed to the
            // filter below needs no further narrowing by FactoryID.
            var rightsInformations = await _userService.GetUserRightInformationToPlanningObjects(connectionCredentials, new PlanningContext { Factory = factoryId }).ToData();

            var existsWriteRight = rightsInformations.Any(info => info.UserRight == "Write");
            if (!existsWriteRight)
            {
                await LogErrorMessage("You don't have permission to run a powerloading operation for a Factory: " + factoryId + ".");
                return;
            }

            var productLines = await _clusterConnector
                .GetCollection<Models.Planning.ProductLine.ProductLine>(connectionCredentials, "sx_pf_GET_ProductLines", new { FactoryID = factoryId })
                .ToData();

            var productLinesToRecalculate = _powerLoaderService.GetProductLinesToRecalculate(rightsInformations, productLines).ToList();

            await using var writer = new StreamWriter(Response.Body, Encoding.UTF8);
            await WritePowerloadInfo(writer);

            foreach (var productLine in productLinesToRecalculate)
            {
                var powerloadMessage = await RecalcProducts(connectionCredentials, factoryId, productLine.ProductLineID);
                await writer.WriteLineAsync(powerloadMessage);
                await writer.FlushAsync();
            }

            await writer.WriteAsync(
                $"> {CurrentTimestamp} => Factory: '{factoryId}' has been recalculated (ProductLines: {productLinesToRecalculate.Count} recalculated, {productLines.Count - productLinesToRecalculate.Count} skipped).");
            await writer.FlushAsync();
        }

        [HttpGet]
        [Route("{server}/{cluster}/{factoryId}/{productLineId}")]
        public async Task PowerLoadProductLine(string server, string cluster, string factoryId, string productLineId)
        {
            var connectionCredentials = await PreparePowerloading(server, cluster);
            if (connectionCredentials == null)
            {
                return;
            }

            // A single product line needs only a yes/no write check, because there is nothing
            // further to filter.
            var hasWriteRightsToPlanningObject = await _userService.HasWriteRightsToPlanningObject(connectionCredentials,
                new PlanningContext { Factory = factoryId, ProductLine = productLineId });
            if (!hasWriteRightsToPlanningObject)
            {
                await LogErrorMessage("You don't have permission to run a powerloading operation for a ProductLine: " + productLineId + ".");
                return;
            }

            await using var writer = new StreamWriter(Response.Body, Encoding.UTF8);
            await WritePowerloadInfo(writer);
            // The returned text may begin with per-product error lines, followed by the summary
            // line.
            var powerloadMessage = await RecalcProducts(connectionCredentials, factoryId, productLineId);
            await writer.WriteAsync(powerloadMessage);
            await writer.FlushAsync();
        }

        private async Task<string> RecalcProducts(ConnectionCredentials connectionCredentials, string factoryId, string productLineId)
        {
            var products = await _clusterConnector.GetCollection<Product>(connectionCredentials, "sx_pf_GET_Products", new
            {
                FactoryID = factoryId,
                ProductLineID = productLineId
            }).ToData();

            // Counts only successful products, so failures lower the number in the summary.
            int recalculatedProductsCount = 0;
            var powerloadMessage = "";

            // A failing product does not stop the loop. Its exception is caught, logged through
            // Serilog and appended as a line. For example, with 4 products where 1 throws, the
            // text holds one error line and then "with 3 product(s) has been recalculated".
            foreach (var product in products)
            {
                // The context is built only so the error text can name the failing factory,
                // product line and product.
                var context = new PlanningContext { Factory = product.FactoryID, ProductLine = product.ProductLineID, Product = product.ProductID };

                try
                {
                    await _powerLoaderService.PowerloadProduct(connectionCredentials, product);
                    recalculatedProductsCount++;
                }
                catch (Exception exception)
                {
                    var template = $"PowerLoader error at '{context?.Factory}/{context?.ProductLine}/{context?.Product}'";

                    // Error lines are separated by an explicit "\n" because the block is returned
                    // as a single string and written with one call.
                    powerloadMessage += $"{CurrentTimestamp} {template} with message: {exception.Message} \n";
                    Log.Error(exception, template);
                }
            }

            powerloadMessage +=
                $"> {CurrentTimestamp} => Factory: '{factoryId}' => ProductLine: '{productLineId}' with {recalculatedProductsCount} product(s) has been recalculated.";

            return powerloadMessage;
        }

        private async Task WritePowerloadInfo(StreamWriter writer)
        {
            // Writes the header line plus an empty line and flushes at once, so the client sees
            // the run has started before the first product line finishes.
            await writer.WriteLineAsync("> " + CurrentTimestamp + " " + _powerloadingMessage);
            await writer.WriteLineAsync();
            await writer.FlushAsync();
        }

        /// <summary>
        /// Powerloading is allowed if the user is a database admin or if powerloading is enabled
        /// for the cluster. The non-short-circuit `|` means both calls are always awaited, one
        /// after the other.
        /// </summary>
        private async Task<bool> IsPowerloadingEnabled(ConnectionCredentials connectionCredentials) =>
            await _userService.IsDatabaseAdmin(connectionCredentials) | await _powerLoaderService.IsPowerloadEnabled(connectionCredentials);

        private async Task LogErrorMessage(string message)
        {
            // The status must be set before the body is written, so this is only called before any
            // streamed output.
            Response.StatusCode = 400;
            await Response.WriteAsync(message);
        }

        private async Task<ConnectionCredentials?> PreparePowerloading(string server, string cluster)
        {
            // The credentials carry the route's server and cluster together with the authenticated
            // user's name. The same object is returned for every later cluster call.
            var userConnectionCredentials = new ConnectionCredentials
            {
                ServerName = server,
                ClusterName = cluster,
                Username = HttpContext.User.Identity.Name
            };

            var powerloadingEnabled = await IsPowerloadingEnabled(userConnectionCredentials);
            if (!powerloadingEnabled)
            {
                await LogErrorMessage("Powerloading is disabled.");
                return null;
            }

            // Checks that the current user name exists in the target database. This runs only
            // after the enabled check has passed.
            var userExists = await _userService.UserExists(userConnectionCredentials, userConnectionCredentials.Username);
            if (!userExists)
            {
                await LogErrorMessage("Given PowerLoaderUser does not exist in the database.");
                return null;
            }

            return userConnectionCredentials;
        }
    }
}
