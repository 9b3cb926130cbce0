/*
 * Extends IProcessService with SQL-transfer helpers. These run a test query from step details,
 * with a topRows argument defaulting to 100, and generate the CREATE statement for the target
 * table or create it.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration.StepDetails;
using System.Collections.Generic;

namespace RENLAREL.Services.Integration.Pipelines
{
    public interface ISqlDataTransferService: IProcessService
    {
        Task<IReadOnlyCollection<IDictionary<string, object>>> TestQueryFromProcess(ConnectionCredentials connectionCredentials, SqlDataTransferStepDetails stepDetails, int topRows = 100);

        Task<string> GenerateCreateTableStatement(ConnectionCredentials connectionCredentials, SqlDataTransferStepDetails stepDetails);

        Task GenerateTargetTable(ConnectionCredentials connectionCredentials, SqlDataTransferStepDetails stepDetails);
    }
}
