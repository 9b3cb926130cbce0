/*
 * Declares reading, bulk updating, single saving and deleting of planning-object properties at
 * four nested scopes: cluster, factory, product line and product. Each deeper scope adds one more
 * identifier to the parameter list, so a product call needs factoryId, productLineId and productId
 * together. Get methods filter by an optional PlanningObjectPropertyLevels value. Update methods
 * take an array and return a bare Task, while Post and Delete act on one property and return an
 * ExecuteSqlCommandResult.
 */
using RENLAREL.Models;
using RENLAREL.Models.Planning;

namespace RENLAREL.Services.Planning
{
    public interface IPropertiesService
    {
        Task<IReadOnlyCollection<PlanningObjectProperty>> GetClusterProperties(ConnectionCredentials connectionCredentials, PlanningObjectPropertyLevels? level);
        Task<IReadOnlyCollection<PlanningObjectProperty>> GetFactoryProperties(ConnectionCredentials connectionCredentials, string factoryId, PlanningObjectPropertyLevels? level);
		Task<IReadOnlyCollection<PlanningObjectProperty>> GetProductLineProperties(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, PlanningObjectPropertyLevels? level);
		/// <summary>
		/// Only the product-level getter gives level a default of null, so it alone can be called
		/// without that argument; the other getters must still pass it, even if as null.
		/// </summary>
		Task<IReadOnlyCollection<PlanningObjectProperty>> GetProductProperties(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, string productId, PlanningObjectPropertyLevels? level = null);
        /// <summary>
        /// The Update methods return no result object, so callers cannot inspect an outcome here as
        /// they can with the Post methods.
        /// </summary>
        Task UpdateClusterProperties(ConnectionCredentials connectionCredentials, PlanningObjectProperty[] properties);
		Task UpdateFactoryProperties(ConnectionCredentials connectionCredentials, string factoryId, PlanningObjectProperty[] properties);
        Task UpdateProductLineProperties(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, PlanningObjectProperty[] properties);
		Task UpdateProductProperties(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, string productId, PlanningObjectProperty[] properties);
        Task<ExecuteSqlCommandResult> PostClusterProperty(ConnectionCredentials connectionCredentials, PlanningObjectProperty property);
		Task<ExecuteSqlCommandResult> PostFactoryProperty(ConnectionCredentials connectionCredentials, string factoryId, PlanningObjectProperty property);
		Task<ExecuteSqlCommandResult> PostProductLineProperty(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, PlanningObjectProperty property);
		Task<ExecuteSqlCommandResult> PostProductProperty(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, string productId, PlanningObjectProperty property);
        /// <summary>
        /// At every scope, deletion is by the property identifier string, not by a
        /// PlanningObjectProperty instance.
        /// </summary>
        Task<ExecuteSqlCommandResult> DeleteClusterProperty(ConnectionCredentials connectionCredentials, string propertyID);
        Task<ExecuteSqlCommandResult> DeleteFactoryProperty(ConnectionCredentials connectionCredentials, string factoryId, string propertyID);
		Task<ExecuteSqlCommandResult> DeleteProductLineProperty(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, string propertyID);
		Task<ExecuteSqlCommandResult> DeleteProductProperty(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, string productId, string propertyID);
	}
}
