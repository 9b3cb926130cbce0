using Microsoft.AspNetCore.Mvc;
using RENLAREL.Controllers;
using RENLAREL.Exceptions;
using RENLAREL.Models;
using RENLAREL.Models.Controllers;
using RENLAREL.Services;
using Xunit;

namespace RENLAREL.Tests;

/// <summary>
/// How stored-procedure status codes and messages become HTTP answers (ResponseService + RENLARELController).
/// </summary>
public class ResponseServiceTests
{
    private sealed class ProbeController : RENLARELController
    {
        public ProbeController() : base(new ResponseService()) { }

        public ActionResult<RenlarelHttpResponse> Answer(ExecuteSqlCommandResult result) => RenlarelResponse(result);

        public ActionResult<RenlarelHttpResponse<T>> Answer<T>(GetStoredProcedureResult<T> result) => RenlarelResponse(result);

        public ActionResult<RenlarelHttpResponse<T>> Answer<T>(IReadOnlyCollection<StoredProcedureResult> results, T data) => RenlarelResponse(results, data);
    }

    private static readonly ProbeController Controller = new();

    private static ExecuteSqlCommandResult Command(int statusCode, params RenlarelMessage[] messages) =>
        new(statusCode, "planning.spPOST_Test", messages, null);

    private static GetStoredProcedureResult<string> Query(int statusCode, string data, params RenlarelMessage[] messages) =>
        new(statusCode, "planning.spGET_Test", messages, data);

    private static ObjectResult Http<T>(ActionResult<T> result) => Assert.IsAssignableFrom<ObjectResult>(result.Result);

    [Fact]
    public void Successful_procedure_answers_with_its_data_and_status()
    {
        var http = Http(Controller.Answer(Query(200, "rows", new RenlarelMessage("done", MessageTypes.INFO))));

        Assert.Equal(200, http.StatusCode);
        var body = Assert.IsType<RenlarelHttpResponse<string>>(http.Value);
        Assert.Equal("rows", body.Data);
        Assert.Equal("planning.spGET_Test", body.Operation);
        Assert.Equal("done", Assert.Single(body.Message).Text);
    }

    [Fact]
    public void Failed_procedure_sends_no_data()
    {
        var http = Http(Controller.Answer(Query(403, "secret", new RenlarelMessage("no right", MessageTypes.INFO))));

        Assert.Equal(403, http.StatusCode);
        Assert.Null(Assert.IsType<RenlarelHttpResponse<string>>(http.Value).Data);
    }

    [Fact]
    public void Error_status_without_message_gets_a_message()
    {
        var http = Http(Controller.Answer(Command(500)));

        var message = Assert.Single(Assert.IsType<RenlarelHttpResponse>(http.Value).Message);
        Assert.Equal(MessageTypes.ERROR, message.Type);
        Assert.Contains("planning.spPOST_Test", message.Text);
    }

    [Fact]
    public void Print_messages_are_not_sent()
    {
        var http = Http(Controller.Answer(Command(200, new RenlarelMessage("debug output", MessageTypes.PRINT))));

        Assert.Empty(Assert.IsType<RenlarelHttpResponse>(http.Value).Message);
    }

    [Fact]
    public void Several_procedures_answer_with_the_first_failure_and_all_messages()
    {
        var results = new StoredProcedureResult[]
        {
            Command(200, new RenlarelMessage("saved", MessageTypes.INFO)),
            Command(422, new RenlarelMessage("invalid", MessageTypes.INFO)),
            Command(404, new RenlarelMessage("missing", MessageTypes.INFO))
        };

        var http = Http(Controller.Answer(results, 42));

        Assert.Equal(422, http.StatusCode);
        var body = Assert.IsType<RenlarelHttpResponse<int>>(http.Value);
        Assert.Equal(new[] { "saved", "invalid", "missing" }, body.Message.Select(m => m.Text));
        Assert.Equal(0, body.Data);
    }

    [Fact]
    public void Raiserror_and_invalid_status_codes_are_exceptions()
    {
        Assert.Throws<RaiserrorException>(() => Command(200, new RenlarelMessage("boom", MessageTypes.ERROR)));
        Assert.Throws<RenlarelException>(() => Command(42));
    }
}
