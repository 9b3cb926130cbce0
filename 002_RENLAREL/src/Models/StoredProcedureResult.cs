using RENLAREL.Exceptions;
using RENLAREL.Helpers;
using RENLAREL.Models.Controllers;

namespace RENLAREL.Models;
public class StoredProcedureResult
{
    /// <summary>
    /// The publisher's return code corresponds to the HTTP status codes.
    /// A value of 200 indicates that the operation was successfully completed.
    /// </summary>
    public int StatusCode { get; init; }

    /// <summary>
    /// The name of the executed stored procedure.
    /// </summary>
    public string Operation { get; }

    /// <summary>
    /// Return only non PRINT message content that were emitted while executing the modle stored procedure.
    /// </summary>
    /// <remarks>It is considered an error if the collection contains any message with type different than PRINT.</remarks>
    public IReadOnlyCollection<RenlarelMessage> Message { get; init; }

    /// <summary>
    /// No validation runs here: StatusCode stays 0, Operation and Message stay null.
    /// </summary>
    protected StoredProcedureResult() { }

    /// <summary>
    /// Order matters: PRINT messages are dropped first, then any ERROR throws, then an invalid
    /// status code throws, and only then does an error status without messages get a synthetic
    /// ERROR message.
    /// </summary>
    protected StoredProcedureResult(int statusCode, string operation, IReadOnlyCollection<RenlarelMessage> sqlMessages)
    {
        // Because PRINT output is discarded first, a result carrying only PRINT messages counts as
        // having no messages.
        sqlMessages = sqlMessages.Where(m => m.Type != MessageTypes.PRINT).ToList().AsReadOnly();

        bool hasTypeError = sqlMessages.Any(message => message.Type == MessageTypes.ERROR);
        if (hasTypeError)
        {
            throw new RaiserrorException($"RAISERROR(s) were thrown while executing \"{operation}\" stored procedure.", sqlMessages);
        }
        bool isNotValidStatusCode = !HttpStatusCodeHelper.isValidHttpStatusCode(statusCode);
        if (isNotValidStatusCode)
        {
            throw new RenlarelException("The stored procedure didn't return a valid status code (e.g. 200).");
        }
        // An error status with no remaining messages does not throw; it ends up with exactly one
        // injected ERROR message instead of an empty list.
        bool isError = sqlMessages.Count == 0 && HttpStatusCodeHelper.IsErrorStatusCode(statusCode);
        if (isError)
        {
            //Inject custom error - called sp forgot to return a message in case of an error status code
            sqlMessages = new List<RenlarelMessage>(new[] { new RenlarelMessage($"Stored procedure \"{operation}\", returned {statusCode} status code without any error message.", MessageTypes.ERROR) }).AsReadOnly();
        }

        StatusCode = statusCode;
        Operation = operation;
        Message = sqlMessages;
    }
}
