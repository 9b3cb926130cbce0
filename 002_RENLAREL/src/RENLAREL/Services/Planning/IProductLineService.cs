/*
 * Declares the asynchronous data-access contract for product lines within a factory. It covers
 * reading one line, all lines or only the editable ones, and creating, copying, moving, deleting
 * and saving lines. It also covers transferring layouts between lines. Every member takes
 * ConnectionCredentials, so each call carries the connection it uses. Reads return a
 * GetStoredProcedureResult wrapper and writes return ExecuteSqlCommandResult.
 */
using RENLAREL.Models;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.Enum;
using RENLAREL.Models.Planning.ProductLine;

namespace RENLAREL.Services.Planning
{
    public interface IProductLineService
    {
        Task<GetStoredProcedureResult<ProductLine>> GetProductLine(ConnectionCredentials connectionCredentials, string factoryId, string productLineId);
        Task<GetStoredProcedureResult<IReadOnlyCollection<ProductLine>>> GetProductLines(ConnectionCredentials connectionCredentials, string factoryId);
        Task<GetStoredProcedureResult<IReadOnlyCollection<ProductLine>>> GetEditableProductLines(ConnectionCredentials connectionCredentials, string factoryId);
        Task<ExecuteSqlCommandResult> CreateProductLine(ConnectionCredentials connectionCredentials, AddProductLineModel model);
        Task<ExecuteSqlCommandResult> CopyProductLine(ConnectionCredentials connectionCredentials, AddProductLineModel model);
        Task<ExecuteSqlCommandResult> MoveProductLine(ConnectionCredentials connectionCredentials, MoveProductLineModel model);
        Task<ExecuteSqlCommandResult> DeleteProductLine(ConnectionCredentials connectionCredentials, string factoryId, string productLineId);
        Task<ExecuteSqlCommandResult> PostProductLine(ConnectionCredentials connectionCredentials, string factoryId, ProductLine productLine);
        /// <summary>
        /// LoadProductLineLayout takes a single source node for the given line.
        /// SendProductLineLayout takes any number of target nodes and returns a collection of
        /// results rather than a single one.
        /// </summary>
        Task<ExecuteSqlCommandResult> LoadProductLineLayout(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, PlanningTreeViewNode sourceProductLine);
        Task<IReadOnlyCollection<ExecuteSqlCommandResult>> SendProductLineLayout(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, IEnumerable<PlanningTreeViewNode> targetProductLines);
        /// <summary>
        /// Returns a tuple rather than a result wrapper, so callers get the SqlResult entries
        /// alongside the ProductLineData.
        /// </summary>
        Task<(IReadOnlyCollection<SqlResult> sqlResults, ProductLineData productLineData)> GetProductLineData(ConnectionCredentials connectionCredentials, string factoryId, string productLineId);
    }
}
