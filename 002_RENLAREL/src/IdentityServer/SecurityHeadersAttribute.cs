using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace RENLAREL.IdentityServer
{
    /// <summary>
    /// Adds the security headers (content type options, frame options, content security policy, referrer policy) to the sign-in pages.
    /// </summary>
    public class SecurityHeadersAttribute : ActionFilterAttribute
    {
        public override void OnResultExecuting(ResultExecutingContext context)
        {
            if (context.Result is not ViewResult)
            {
                return;
            }

            var headers = context.HttpContext.Response.Headers;
            headers.TryAdd("X-Content-Type-Options", "nosniff");
            headers.TryAdd("X-Frame-Options", "SAMEORIGIN");

            var csp = "default-src 'self'; object-src 'none'; frame-ancestors 'none'; sandbox allow-forms allow-same-origin allow-scripts; base-uri 'self';";
            headers.TryAdd("Content-Security-Policy", csp);
            headers.TryAdd("X-Content-Security-Policy", csp);
            headers.TryAdd("Referrer-Policy", "no-referrer");
        }
    }
}
