using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace RENLAREL.Middlewares
{
    /// <summary>
    /// With Windows authentication the server admits anonymous requests so that [AllowAnonymous] endpoints
    /// (ping, icons, OData with Basic auth) work; every other endpoint answers an anonymous request with a
    /// 401 challenge for Negotiate/NTLM, so that the browser signs in with the Windows user.
    /// </summary>
    public class NtlmAllowAnonymousMiddleware
    {
        private readonly RequestDelegate _next;

        public NtlmAllowAnonymousMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            var endpoint = context.GetEndpoint();
            var allowsAnonymous = endpoint == null || endpoint.Metadata.GetMetadata<IAllowAnonymous>() != null;

            if (!allowsAnonymous && context.User?.Identity?.IsAuthenticated != true)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                context.Response.Headers.Append("WWW-Authenticate", "Negotiate");
                context.Response.Headers.Append("WWW-Authenticate", "NTLM");
                return;
            }

            await _next(context);
        }
    }
}
