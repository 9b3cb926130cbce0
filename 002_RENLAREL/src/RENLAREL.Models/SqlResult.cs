using RENLAREL.Models.Controllers;

namespace RENLAREL.Models;

/// <summary>
/// Result of a stored procedure call that is reported back with the data it delivered (see <see cref="GetStoredProcedureResult{T}"/>).
/// </summary>
public class SqlResult : StoredProcedureResult
{
    protected SqlResult()
    {
    }

    protected SqlResult(int statusCode, string operation, IReadOnlyCollection<RenlarelMessage> sqlMessages)
        : base(statusCode, operation, sqlMessages)
    {
    }
}
