namespace RENLAREL.Models.Controllers;

/// <summary>
/// Kind of a message emitted by SQL Server while a stored procedure or command runs.
/// </summary>
public enum MessageTypes
{
    /// <summary>PRINT output (severity 0).</summary>
    PRINT,

    /// <summary>Informational RAISERROR (severity 1 to 10).</summary>
    INFO,

    /// <summary>RAISERROR / THROW with severity above 10.</summary>
    ERROR
}
