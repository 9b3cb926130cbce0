using Microsoft.Data.SqlClient;

namespace RENLAREL.Models.Controllers;

/// <summary>
/// A message returned to the client, e.g. a PRINT or RAISERROR message of a stored procedure.
/// </summary>
public class RenlarelMessage
{
    /// <summary>
    /// Severity above which SQL Server reports an error rather than an information.
    /// </summary>
    private const byte MaxInformationalSeverity = 10;

    /// <summary>
    /// The text of the message.
    /// </summary>
    public string Text { get; init; }

    /// <summary>
    /// The kind of the message.
    /// </summary>
    public MessageTypes Type { get; init; }

    public RenlarelMessage() { }

    public RenlarelMessage(string text, MessageTypes type)
    {
        Text = text;
        Type = type;
    }

    /// <summary>
    /// Creates a message from an error or info message that SQL Server sent.
    /// </summary>
    public RenlarelMessage(SqlError error)
    {
        ArgumentNullException.ThrowIfNull(error);

        Text = error.Message;
        Type = error.Class switch
        {
            0 => MessageTypes.PRINT,
            <= MaxInformationalSeverity => MessageTypes.INFO,
            _ => MessageTypes.ERROR
        };
    }
}
