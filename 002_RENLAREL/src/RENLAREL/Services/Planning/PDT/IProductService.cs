/*
 * Declares product-level planning operations: reading, saving, copying, deleting and moving
 * products, and parsing cells or sheets and posting the result. It also covers generating the
 * Spreadsheet view and managing time IDs, value series and user statements. Batch methods take
 * arrays and return a collection of ExecuteSqlCommandResult. Reads take a PlanningContext, while
 * PostProduct names the factory and product line explicitly.
 */
using RENLAREL.DTOs.Planning.Product;
using RENLAREL.Models;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.PDT;

namespace RENLAREL.Services.Planning.PDT
{
    public interface IProductService
    {
        Task<GetStoredProcedureResult<Product>> GetProduct(ConnectionCredentials connectionCredentials, PlanningContext context);
        Task<GetStoredProcedureResult<IReadOnlyCollection<Product>>> GetProducts(ConnectionCredentials connectionCredentials, PlanningContext context);
        Task<ExecuteSqlCommandResult> PostProduct(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, Product product);
        Task<IReadOnlyCollection<ExecuteSqlCommandResult>> CopyProducts(ConnectionCredentials connectionCredentials, CopyProductModel[] copyProduct);
        Task<IReadOnlyCollection<ExecuteSqlCommandResult>> DeleteProducts(ConnectionCredentials connectionCredentials, Product[] products);
        Task<ExecuteSqlCommandResult> MoveProduct(ConnectionCredentials connectionCredentials, MoveProductModel model);
        /// <summary>
        /// The ParseAndPost methods take the same model types as IPDTParserService.ParseCells and
        /// ParseSheet, but return a single command result instead of a ValueModel list.
        /// </summary>
        Task<ExecuteSqlCommandResult> ParseAndPostPDTCells(ConnectionCredentials connectionCredentials, ParsePDTCellsModel model);
        Task<ExecuteSqlCommandResult> ParseAndPostPDTSheet(ConnectionCredentials connectionCredentials, ParsePDTSheetModel model);
        /// <summary>
        /// culture defaults to default, which for a string is null, so callers may omit it. The
        /// tuple pairs the Spreadsheet with the SqlResult entries.
        /// </summary>
        Task<(Spreadsheet spreadsheet, IReadOnlyCollection<SqlResult> sqlResults)> GenerateSpreadsheet(ConnectionCredentials connectionCredentials, PlanningContext context, string culture = default);
        Task<GetStoredProcedureResult<IReadOnlyCollection<TimeId>>> GetTimeIDs(ConnectionCredentials connectionCredentials, PlanningContext context);
        Task<IReadOnlyCollection<ExecuteSqlCommandResult>> PostTimeIDs(ConnectionCredentials connectionCredentials, TimeId[] timeIDs);
        Task<GetStoredProcedureResult<IReadOnlyCollection<ValueSeries>>> GetValueSeries(ConnectionCredentials connectionCredentials, PlanningContext context);
        Task<IReadOnlyCollection<ExecuteSqlCommandResult>> PostValueSeries(ConnectionCredentials connectionCredentials, ValueSeries[] valueSeries);
        /// <summary>
        /// Unlike the other value-series writes, MoveValueSeries returns a bare Task, so it reports
        /// no command result.
        /// </summary>
        Task MoveValueSeries(ConnectionCredentials connectionCredentials, MoveValueSeriesModel model);
        Task<IReadOnlyCollection<ExecuteSqlCommandResult>> DeleteValueSeries(ConnectionCredentials connectionCredentials, PlanningContext context, ValueSeries[] valueSeries);
        /// <summary>
        /// GetStatements accepts null for any of the factory, product line and product identifiers,
        /// unlike the other reads here.
        /// </summary>
        Task<GetStoredProcedureResult<IReadOnlyCollection<UserStatementResponse>>> GetStatements(
            ConnectionCredentials connectionCredentials, string? factoryId, 
            string? productLineId, string? productId);
        Task<ExecuteSqlCommandResult> CreateReadStatement(ConnectionCredentials connectionCredentials, 
            CreateUserStatementRequest createUserStatementRequest);
        Task<ExecuteSqlCommandResult> CreateWriteStatement(ConnectionCredentials connectionCredentials, 
            CreateUserStatementRequest createUserStatementRequest);
        Task<ExecuteSqlCommandResult> CreateNoWriteMandatoryStatement(ConnectionCredentials connectionCredentials, CreateUserStatementRequest createUserStatementRequest);
    }
}
