using System.Net;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using RENLAREL.Exceptions;
using RENLAREL.Models.Controllers;

namespace RENLAREL.Middlewares
{
    /// <summary>
    /// Turns an exception thrown by a later step of the request pipeline into an HTTP answer:
    /// <see cref="ForbiddenAccessException"/> → 403, other <see cref="RenlarelException"/>s (business errors, RAISERROR) → 400
    /// with their message (and the SQL messages of a <see cref="RaiserrorException"/>), <see cref="UnauthorizedAccessException"/> → 403,
    /// anything else → 500 without details. Every error is logged.
    /// </summary>
    public class ErrorHandlingMiddleware
    {
        private readonly RequestDelegate _next;

        public ErrorHandlingMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            try
            {
                await _next(context);
            }
            catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
            {
                Serilog.Log.Debug("Request {Path} was aborted by the client", context.Request.Path);
            }
            catch (Exception exception)
            {
                await HandleException(context, exception);
            }
        }

        private static async Task HandleException(HttpContext context, Exception exception)
        {
            var statusCode = GetStatusCode(exception);

            if (statusCode == HttpStatusCode.InternalServerError)
            {
                Serilog.Log.Error(exception, "Unhandled error on {Method} {Path}", context.Request.Method, context.Request.Path);
            }
            else
            {
                Serilog.Log.Warning(exception, "Request {Method} {Path} failed: {Message}", context.Request.Method, context.Request.Path, exception.Message);
            }

            if (context.Response.HasStarted)
            {
                return;
            }

            var messages = exception is RaiserrorException { SqlMessages: not null } raiserror
                ? raiserror.SqlMessages
                : new[] { new RenlarelMessage(statusCode == HttpStatusCode.InternalServerError ? "An unexpected error occurred." : exception.Message, MessageTypes.ERROR) };

            context.Response.Clear();
            context.Response.StatusCode = (int)statusCode;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonConvert.SerializeObject(new { Message = messages.First().Text, Messages = messages }));
        }

        private static HttpStatusCode GetStatusCode(Exception exception)
        {
            return exception switch
            {
                ForbiddenAccessException or UnauthorizedAccessException => HttpStatusCode.Forbidden,
                RenlarelException => HttpStatusCode.BadRequest,
                _ => HttpStatusCode.InternalServerError,
            };
        }
    }
}
