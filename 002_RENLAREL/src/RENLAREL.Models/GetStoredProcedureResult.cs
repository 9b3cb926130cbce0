using RENLAREL.Models.Controllers;

namespace RENLAREL.Models;

/// <summary>
/// Result of a stored procedure that returns data: status code, messages and the data read from its result set.
/// </summary>
public class GetStoredProcedureResult<T> : SqlResult
{
    public T Data { get; set; }
    public GetStoredProcedureResult(int statusCode, string operation, IReadOnlyCollection<RenlarelMessage> sqlMessages, T data)
        : base(statusCode, operation, sqlMessages)
    {
        this.Data = data;
    }

    /// <summary>
    /// Replaces the data (used by the LINQ-like extensions that filter or sort the result).
    /// </summary>
    public void SetData(T data)
    {
        this.Data = data;
    }
}
