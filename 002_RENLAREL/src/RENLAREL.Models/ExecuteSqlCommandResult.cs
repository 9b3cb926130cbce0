using RENLAREL.Models.Controllers;

namespace RENLAREL.Models;

/// <summary>
/// Result of a stored procedure or command without data: status code, messages and the requested output parameters.
/// </summary>
public class ExecuteSqlCommandResult : StoredProcedureResult
{
    /// <summary>
    /// Values of the requested output parameters.
    /// </summary>
    public Dictionary<SqlCommandOutputParams, string> Output { get; init; } = new();

    public ExecuteSqlCommandResult()
    {
        this.Message = new List<RenlarelMessage>().AsReadOnly();
    }

    public ExecuteSqlCommandResult(int statusCode, string operation, IReadOnlyCollection<RenlarelMessage> sqlMessages, Dictionary<SqlCommandOutputParams, string> output)
        : base(statusCode, operation, sqlMessages)
    {
        this.Output = output ?? new Dictionary<SqlCommandOutputParams, string>();
    }
}
