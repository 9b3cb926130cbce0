/*
 * Declares factory and template storage. Factories can be fetched one at a time, all at once or
 * only the editable ones, each wrapped in a stored-procedure result. They can also be created,
 * copied, moved, saved and deleted, and templates saved singly or as TemplateAll.
 */
using RENLAREL.Models;
using RENLAREL.Models.Planning;
using System.Collections.Generic;

namespace RENLAREL.Services.Planning
{
    public interface IFactoryService
    {
        Task<GetStoredProcedureResult<Factory>> GetFactory(ConnectionCredentials connectionCredentials, string factoryId);

        Task<GetStoredProcedureResult<IReadOnlyCollection<Factory>>> GetFactories(ConnectionCredentials connectionCredentials);

        Task<GetStoredProcedureResult<IReadOnlyCollection<Factory>>> GetEditableFactories(ConnectionCredentials connectionCredentials);

        /// <summary>
        /// Create and copy take the same AddFactoryModel type, so the method called decides which
        /// action runs.
        /// </summary>
        Task<ExecuteSqlCommandResult> CreateFactory(ConnectionCredentials connectionCredentials, AddFactoryModel model);

        Task<ExecuteSqlCommandResult> CopyFactory(ConnectionCredentials connectionCredentials, AddFactoryModel model);

        Task<ExecuteSqlCommandResult> MoveFactory(ConnectionCredentials connectionCredentials, MoveFactoryModel model);

        Task<ExecuteSqlCommandResult> PostFactory(ConnectionCredentials connectionCredentials, Factory factory);

        Task<ExecuteSqlCommandResult> DeleteFactory(ConnectionCredentials connectionCredentials, string factoryId);

        /// <summary>
        /// Template writes go through this service but take no factory ID parameter.
        /// </summary>
        Task<ExecuteSqlCommandResult> PostTemplate(ConnectionCredentials connectionCredentials, Template template);

        Task<ExecuteSqlCommandResult> PostTemplateAll(ConnectionCredentials connectionCredentials, TemplateAll templateAll);
    }
}
