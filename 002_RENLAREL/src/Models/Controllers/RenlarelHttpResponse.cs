namespace RENLAREL.Models.Controllers;

/// <summary>
/// The body of every API answer built by <c>RENLARELController</c>: the status code and the messages of the
/// executed stored procedure.
/// </summary>
public class RenlarelHttpResponse
{
    /// <summary>
    /// The HTTP status code (the stored procedure's return code).
    /// </summary>
    public int StatusCode { get; init; }

    /// <summary>
    /// The name of the executed stored procedure or command.
    /// </summary>
    public string Operation { get; init; }

    /// <summary>
    /// The messages (non PRINT) emitted while executing.
    /// </summary>
    public IReadOnlyCollection<RenlarelMessage> Message { get; init; } = Array.Empty<RenlarelMessage>();
}
