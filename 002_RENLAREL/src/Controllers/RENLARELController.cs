using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Models;
using RENLAREL.Models.Controllers;
using RENLAREL.Services;

namespace RENLAREL.Controllers;

/// <summary>
/// Base class of the API controllers: route <c>api/[controller]</c>, authorized by default, and turns the results
/// of stored procedures into <see cref="RenlarelHttpResponse"/> answers with the procedure's status code.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Produces("application/json")]
[Authorize]
public abstract class RENLARELController : Controller
{
    private readonly IResponseService _responseService;

    protected RENLARELController(IResponseService responseService)
    {
        _responseService = responseService;
    }

    /// <summary>
    /// Connection credentials of the database <paramref name="cluster"/> on <paramref name="server"/> for the current user.
    /// </summary>
    protected ConnectionCredentials GetConnectionCredentials(string server, string cluster)
    {
        return GetConnectionCredentials(server, cluster, User?.Identity?.Name);
    }

    /// <summary>
    /// Connection credentials of the database <paramref name="cluster"/> on <paramref name="server"/> for
    /// <paramref name="username"/> (e.g. an empty name for anonymous calls).
    /// </summary>
    protected ConnectionCredentials GetConnectionCredentials(string server, string cluster, string username)
    {
        return new ConnectionCredentials
        {
            ServerName = server,
            ClusterName = cluster,
            Username = username
        };
    }

    /// <summary>
    /// Answer with the status code and the messages of an executed command.
    /// </summary>
    protected ActionResult<RenlarelHttpResponse> RenlarelResponse(ExecuteSqlCommandResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        return StatusCode(result.StatusCode, new RenlarelHttpResponse
        {
            StatusCode = result.StatusCode,
            Operation = result.Operation,
            Message = result.Message ?? Array.Empty<RenlarelMessage>()
        });
    }

    /// <summary>
    /// Answer for several executed commands: the first failing status code (else the last one) and all their messages.
    /// </summary>
    protected ActionResult<RenlarelHttpResponse> RenlarelResponse<TResult>(IReadOnlyCollection<TResult> results)
        where TResult : StoredProcedureResult
    {
        ArgumentNullException.ThrowIfNull(results);

        var response = Combine(results, out _);
        return StatusCode(response.StatusCode, response);
    }

    /// <summary>
    /// Answer with the status code, the messages and the data of a stored procedure.
    /// </summary>
    protected ActionResult<RenlarelHttpResponse<T>> RenlarelResponse<T>(GetStoredProcedureResult<T> result)
    {
        ArgumentNullException.ThrowIfNull(result);

        return RenlarelResponse(new StoredProcedureResult[] { result }, result.Data);
    }

    /// <summary>
    /// Answer with the status code and messages of <paramref name="result"/> and with <paramref name="data"/>.
    /// </summary>
    protected ActionResult<RenlarelHttpResponse<T>> RenlarelResponse<T>(StoredProcedureResult result, T data)
    {
        ArgumentNullException.ThrowIfNull(result);

        return RenlarelResponse(new[] { result }, data);
    }

    /// <summary>
    /// Answer for several executed procedures: the first failing status code (else the last one), all their messages,
    /// and <paramref name="data"/> if all succeeded.
    /// </summary>
    protected ActionResult<RenlarelHttpResponse<T>> RenlarelResponse<T>(IReadOnlyCollection<StoredProcedureResult> results, T data)
    {
        ArgumentNullException.ThrowIfNull(results);

        var combined = Combine(results, out bool succeeded);
        return StatusCode(combined.StatusCode, new RenlarelHttpResponse<T>
        {
            StatusCode = combined.StatusCode,
            Operation = combined.Operation,
            Message = combined.Message,
            Data = succeeded ? data : default
        });
    }

    /// <summary>
    /// Answer 200 with <paramref name="data"/> that did not come from a stored procedure.
    /// </summary>
    protected ActionResult<RenlarelHttpResponse<T>> RenlarelResponse<T>(T data)
    {
        return Ok(new RenlarelHttpResponse<T>
        {
            StatusCode = StatusCodes.Status200OK,
            Data = data
        });
    }

    /// <summary>
    /// The first failing result decides the status code (else the last result, else 200); the messages of all are kept.
    /// </summary>
    private RenlarelHttpResponse Combine(IReadOnlyCollection<StoredProcedureResult> results, out bool succeeded)
    {
        var failed = results.FirstOrDefault(r => !_responseService.IsSuccessStatusCode(r.StatusCode));
        var decisive = failed ?? results.LastOrDefault();
        succeeded = failed == null;

        return new RenlarelHttpResponse
        {
            StatusCode = decisive?.StatusCode ?? StatusCodes.Status200OK,
            Operation = decisive?.Operation,
            Message = results.Where(r => r.Message != null).SelectMany(r => r.Message).ToList().AsReadOnly()
        };
    }
}
