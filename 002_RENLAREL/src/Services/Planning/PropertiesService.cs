/*
 * Reads, writes and deletes named properties at four nested scopes (cluster, factory, product line
 * and product) by running named operations through the injected cluster connector. Each scope has
 * a read that fetches every row and then optionally filters it by level, a bulk update that posts
 * properties one at a time, a single post and a delete keyed by link ID. Update and Post at a
 * scope share one private Create helper, so they send identical data and differ only in looping
 * versus returning the result. Reads filtered to the client level are padded with default display
 * properties that the server did not return.
 */
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Planning;
using System.Data;

namespace RENLAREL.Services.Planning
{
    /// <summary>
    /// Holds no state besides the connector, so every call goes to the server and nothing is cached
    /// between calls.
    /// </summary>
    public class PropertiesService : IPropertiesService
    {
        /// <summary>
        /// Credentials are not stored here; each public method receives them and passes them
        /// through unchanged, so one instance can serve different connections.
        /// </summary>
        private readonly IClusterConnector _clusterConnector;

        public PropertiesService(IClusterConnector clusterConnector)
        {
            _clusterConnector = clusterConnector;
        }

        /// <summary>
        /// The cluster scope needs no key, so an empty anonymous object is sent as the parameter
        /// set; a null level returns the fetched rows without filtering or padding.
        /// </summary>
        public async Task<IReadOnlyCollection<PlanningObjectProperty>> GetClusterProperties(ConnectionCredentials connectionCredentials, PlanningObjectPropertyLevels? level = null)
        {
            var properties = await _clusterConnector.GetCollection<PlanningObjectProperty>(
                connectionCredentials,
                operation: "sx_pf_GET_ClusterProperties",
                new { })
                .ToData();

            return GetPropertiesFilteredByLevel(properties, level);
        }

        /// <summary>
        /// Properties are posted sequentially, each awaited before the next, and the per-call
        /// results are discarded; an empty array sends nothing, and an exception stops the loop
        /// after the properties already sent.
        /// </summary>
        public async Task UpdateClusterProperties(ConnectionCredentials connectionCredentials, PlanningObjectProperty[] properties)
        {
            foreach (var property in properties)
            {
                await CreateClusterProperty(connectionCredentials, property);
            }
        }

        /// <summary>
        /// Runs the same post as the bulk update for a single property but hands the command result
        /// back to the caller.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> PostClusterProperty(ConnectionCredentials connectionCredentials, PlanningObjectProperty property)
        {
            var result = await CreateClusterProperty(connectionCredentials, property);

            return result;
        }

        /// <summary>
        /// The row is identified by its link ID, sent as ClusterProperty_LinkID, rather than by the
        /// PropertyID used when posting.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> DeleteClusterProperty(ConnectionCredentials connectionCredentials, string propertyID)
        {
            var result = await _clusterConnector.ExecuteAsync(
                connectionCredentials,
                operation: "sx_pf_DELETE_ClusterProperty",
                new
                {
                    ClusterProperty_LinkID = propertyID
                });

            return result;
        }

        /// <summary>
        /// Same read-then-filter path as the cluster read, with the factory ID as the only key
        /// sent.
        /// </summary>
        public async Task<IReadOnlyCollection<PlanningObjectProperty>> GetFactoryProperties(ConnectionCredentials connectionCredentials, string factoryId, PlanningObjectPropertyLevels? level = null)
        {
            var properties = await _clusterConnector.GetCollection<PlanningObjectProperty>(
                connectionCredentials,
                operation: "sx_pf_GET_FactoryProperties",
                new
                {
                    FactoryID = factoryId
                })
                .ToData();

            return GetPropertiesFilteredByLevel(properties, level);
        }

        /// <summary>
        /// Same sequential loop as the cluster update; every property goes to the one factory
        /// given.
        /// </summary>
        public async Task UpdateFactoryProperties(ConnectionCredentials connectionCredentials, string factoryId, PlanningObjectProperty[] properties)
        {
            foreach (var property in properties)
            {
                await CreateFactoryProperty(connectionCredentials, factoryId, property);
            }
        }

        /// <summary>
        /// Single-property counterpart of the factory update, returning the command result.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> PostFactoryProperty(ConnectionCredentials connectionCredentials, string factoryId, PlanningObjectProperty property)
        {
            var result = await CreateFactoryProperty(connectionCredentials, factoryId, property);

            return result;
        }

        /// <summary>
        /// Both the factory ID and the factory property link ID are sent, so the delete is scoped
        /// to that factory.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> DeleteFactoryProperty(ConnectionCredentials connectionCredentials, string factoryId, string propertyID)
        {
            var result = await _clusterConnector.ExecuteAsync(
                connectionCredentials,
                operation: "sx_pf_DELETE_FactoryProperty",
                new
                {
                    FactoryID = factoryId,
                    FactoryProperty_LinkID = propertyID
                });

            return result;
        }

        /// <summary>
        /// Product line rows are addressed by the pair of factory ID and product line ID; filtering
        /// by level follows the shared helper.
        /// </summary>
        public async Task<IReadOnlyCollection<PlanningObjectProperty>> GetProductLineProperties(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, PlanningObjectPropertyLevels? level = null)
        {
            var properties = await _clusterConnector.GetCollection<PlanningObjectProperty>(
                connectionCredentials,
                operation: "sx_pf_GET_ProductLineProperties",
                new
                {
                    FactoryID = factoryId,
                    ProductLineID = productLineId
                })
                .ToData();

            return GetPropertiesFilteredByLevel(properties, level);
        }

        /// <summary>
        /// Sequential posts under one factory and product line; results are not inspected.
        /// </summary>
        public async Task UpdateProductLineProperties(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, PlanningObjectProperty[] properties)
        {
            foreach (var property in properties)
            {
                await CreateProductLineProperty(connectionCredentials, factoryId, productLineId, property);
            }
        }

        /// <summary>
        /// Single-property post at product line scope, returning the command result.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> PostProductLineProperty(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, PlanningObjectProperty property)
        {
            var result = await CreateProductLineProperty(connectionCredentials, factoryId, productLineId, property);

            return result;
        }

        /// <summary>
        /// The delete key combines factory, product line and the product line property link ID.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> DeleteProductLineProperty(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, string propertyID)
        {
            var result = await _clusterConnector.ExecuteAsync(
                connectionCredentials,
                operation: "sx_pf_DELETE_ProductLineProperty",
                new
                {
                    FactoryID = factoryId,
                    ProductLineID = productLineId,
                    ProductLineProperty_LinkID = propertyID
                });

            return result;
        }

        /// <summary>
        /// Product rows need all three keys. A Client-level read here is where the default client
        /// properties are typically expected, though the padding applies at every scope.
        /// </summary>
        public async Task<IReadOnlyCollection<PlanningObjectProperty>> GetProductProperties(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, string productId, PlanningObjectPropertyLevels? level = null)
        {
            var properties = await _clusterConnector.GetCollection<PlanningObjectProperty>(
                connectionCredentials,
                operation: "sx_pf_GET_ProductProperties",
                new
                {
                    FactoryID = factoryId,
                    ProductLineID = productLineId,
                    ProductID = productId
                })
                .ToData();

            return GetPropertiesFilteredByLevel(properties, level);
        }

        /// <summary>
        /// Sequential posts for one product, with the same discard-results behaviour as the other
        /// updates.
        /// </summary>
        public async Task UpdateProductProperties(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, string productId, PlanningObjectProperty[] properties)
        {
            foreach (var property in properties)
            {
                await CreateProductProperty(connectionCredentials, factoryId, productLineId, productId, property);
            }
        }

        /// <summary>
        /// Single-property post at product scope, returning the command result.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> PostProductProperty(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, string productId, PlanningObjectProperty property)
        {
            var result = await CreateProductProperty(connectionCredentials, factoryId, productLineId, productId, property);

            return result;
        }

        /// <summary>
        /// The delete key is the full factory, product line and product path plus the product
        /// property link ID.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> DeleteProductProperty(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, string productId, string propertyID)
        {
            var result = await _clusterConnector.ExecuteAsync(
                connectionCredentials,
                operation: "sx_pf_DELETE_ProductProperty",
                new
                {
                    FactoryID = factoryId,
                    ProductLineID = productLineId,
                    ProductID = productId,
                    ProductProperty_LinkID = propertyID
                });

            return result;
        }

        /// <summary>
        /// Builds the cluster post model from the incoming property. Null text fields (name, both
        /// comments, unit, value text, format) are replaced by empty strings, so those parameters
        /// are never null; PropertyID, ValueInt, Scale and IsROSystemProperty pass through as they
        /// are.
        /// </summary>
        private async Task<ExecuteSqlCommandResult> CreateClusterProperty(
            ConnectionCredentials connectionCredentials,
            PlanningObjectProperty property)
        {
            var result = await _clusterConnector.ExecuteAsync(
                connectionCredentials,
                operation: "sx_pf_POST_ClusterProperty",
                new PostClusterPropertyModel
                {
                    PropertyID = property.PropertyID,
                    PropertyName = property.PropertyName ?? string.Empty,
                    CommentUser = property.CommentUser ?? string.Empty,
                    CommentDev = property.CommentDev ?? string.Empty,
                    Unit = property.Unit ?? string.Empty,
                    ValueText = property.ValueText ?? string.Empty,
                    ValueInt = property.ValueInt,
                    Scale = property.Scale,
                    IsROSystemProperty = property.IsROSystemProperty,
                    FormatID = property.FormatID ?? string.Empty
                });

            return result;
        }

        /// <summary>
        /// Same field mapping as the cluster helper plus FactoryID; a mapping change at one scope
        /// must be repeated in all four Create helpers to keep the scopes consistent.
        /// </summary>
        private async Task<ExecuteSqlCommandResult> CreateFactoryProperty(
            ConnectionCredentials connectionCredentials,
            string factoryId,
            PlanningObjectProperty property)
        {
            var result = await _clusterConnector.ExecuteAsync(
                connectionCredentials,
                operation: "sx_pf_POST_FactoryProperty",
                new PostFactoryPropertyModel
                {
                    FactoryID = factoryId,
                    PropertyID = property.PropertyID,
                    PropertyName = property.PropertyName ?? string.Empty,
                    CommentUser = property.CommentUser ?? string.Empty,
                    CommentDev = property.CommentDev ?? string.Empty,
                    Unit = property.Unit ?? string.Empty,
                    ValueText = property.ValueText ?? string.Empty,
                    ValueInt = property.ValueInt,
                    Scale = property.Scale,
                    IsROSystemProperty = property.IsROSystemProperty,
                    FormatID = property.FormatID ?? string.Empty
                });

            return result;
        }

        /// <summary>
        /// Adds FactoryID and ProductLineID to the shared mapping; the null-to-empty defaults match
        /// the other scopes.
        /// </summary>
        private async Task<ExecuteSqlCommandResult> CreateProductLineProperty(
            ConnectionCredentials connectionCredentials,
            string factoryId,
            string productLineId,
            PlanningObjectProperty property)
        {
            var result = await _clusterConnector.ExecuteAsync(
                connectionCredentials,
                operation: "sx_pf_POST_ProductLineProperty",
                new PostProductLinePropertyModel
                {
                    FactoryID = factoryId,
                    ProductLineID = productLineId,
                    PropertyID = property.PropertyID,
                    PropertyName = property.PropertyName ?? string.Empty,
                    CommentUser = property.CommentUser ?? string.Empty,
                    CommentDev = property.CommentDev ?? string.Empty,
                    Unit = property.Unit ?? string.Empty,
                    ValueText = property.ValueText ?? string.Empty,
                    ValueInt = property.ValueInt,
                    Scale = property.Scale,
                    IsROSystemProperty = property.IsROSystemProperty,
                    FormatID = property.FormatID ?? string.Empty
                });

            return result;
        }

        /// <summary>
        /// Adds the full factory, product line and product key to the shared mapping before running
        /// the product post.
        /// </summary>
        private async Task<ExecuteSqlCommandResult> CreateProductProperty(
            ConnectionCredentials connectionCredentials,
            string factoryId,
            string productLineId,
            string productId,
            PlanningObjectProperty property)
        {
            var result = await _clusterConnector.ExecuteAsync(
                connectionCredentials,
                operation: "sx_pf_POST_ProductProperty",
                new PostProductPropertyModel
                {
                    FactoryID = factoryId,
                    ProductLineID = productLineId,
                    ProductID = productId,
                    PropertyID = property.PropertyID,
                    PropertyName = property.PropertyName ?? string.Empty,
                    CommentUser = property.CommentUser ?? string.Empty,
                    CommentDev = property.CommentDev ?? string.Empty,
                    Unit = property.Unit ?? string.Empty,
                    ValueText = property.ValueText ?? string.Empty,
                    ValueInt = property.ValueInt,
                    Scale = property.Scale,
                    IsROSystemProperty = property.IsROSystemProperty,
                    FormatID = property.FormatID ?? string.Empty
                });

            return result;
        }

        /// <summary>
        /// IsROSystemProperty holds the level as an integer, so a row is kept only when it equals
        /// the enum's numeric value. For example, a Client request keeps only rows whose
        /// IsROSystemProperty equals (int)Client and then pads them; any other non-null level
        /// filters without padding.
        /// </summary>
        private IReadOnlyCollection<PlanningObjectProperty> GetPropertiesFilteredByLevel(
            IReadOnlyCollection<PlanningObjectProperty> properties,
            PlanningObjectPropertyLevels? level)
        {
            // The filter builds a new list, so the collection returned by the connector is not
            // modified.
            if (level != null)
            {
                // ignor all other queried properties. Return only one level of properties
                properties = properties.Where(prop => prop.IsROSystemProperty == (int)level.Value).ToList();
            }

            // adding 6 missing product als properties for client
            if (level == PlanningObjectPropertyLevels.Client)
            {
                // ToList gives the padding step a mutable List it can append to.
                properties = CreateProductClientProperties(properties.ToList());
            }

            return properties;
        }

        /// <summary>
        /// Appends each listed ID that has no matching PropertyID, comparing with ordinal,
        /// case-sensitive string equality. Added rows get ValueText "0", ValueInt 0 and Scale 1,
        /// are marked at the Client level, and leave their other text fields null. If the input
        /// already contains "pdp_GridLines_hidden", five rows are appended.
        /// </summary>
        private IReadOnlyCollection<PlanningObjectProperty> CreateProductClientProperties(List<PlanningObjectProperty> properties)
        {
            string[] missingClientProperties = {
                "pdp_ValueSeriesID_hidden",
                "pdp_GridLines_hidden",
                "pdp_NameShort_column_width",
                "xl_pdp_header_fixation_offset_series",
                "xl_pdp_header_fixation_offset_timeline",
                "xl_pdp_no_autoscroll"
            };

            // Each check scans the list including rows appended in earlier iterations, so a
            // duplicate ID in the array would still be added only once.
            foreach (var productClientPropertyID in missingClientProperties)
            {
                if (properties.All(p => p.PropertyID != productClientPropertyID))
                {
                    properties.Add(new PlanningObjectProperty
                    {
                        PropertyID = productClientPropertyID,
                        ValueText = "0",
                        ValueInt = 0,
                        Scale = 1,
                        IsROSystemProperty = (int)PlanningObjectPropertyLevels.Client
                    });
                }
            }

            // Returns the same list instance that was passed in, now extended with any defaults
            // that were added.
            return properties;
        }
    }
}
