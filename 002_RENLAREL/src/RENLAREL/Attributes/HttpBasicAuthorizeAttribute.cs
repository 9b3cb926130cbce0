/*
 * MVC authorization filter that lets a request through when the Authorization header holds a
 * "Basic " value whose Base64 payload decodes to a non-empty string. A missing header or an empty
 * payload sets a 401 result. Any exception, such as malformed Base64, is logged and turned into a
 * 400 result instead.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Serilog;
using System;
using System.Linq;
using System.Text;

namespace RENLAREL.Attributes;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class HttpBasicAuthorizeAttribute : Attribute, IAuthorizationFilter
{
    public void OnAuthorization(AuthorizationFilterContext context)
    {
        try
        {
            if (context.HttpContext.Request.Headers.Authorization.Any())
            {
                var authorizationHeader = context.HttpContext.Request.Headers.Authorization
                    .FirstOrDefault(s => s.StartsWith("Basic "));
                // When no header value starts with "Basic ", this is an empty string, which
                // decodes to empty text and ends in the 401 below.
                var encodedUsernamePassword = authorizationHeader?.Replace("Basic ", string.Empty) ?? string.Empty;

                var encoding = Encoding.Default;
                // Invalid Base64 throws FormatException here, so the catch below answers 400
                // rather than 401.
                var decodedUsernamePassword = encoding.GetString(Convert.FromBase64String(encodedUsernamePassword));

                if (!string.IsNullOrEmpty(decodedUsernamePassword))
                {
                    // Leaving context.Result unset lets the pipeline go on to the action.
                    return;
                }

                context.Result = new UnauthorizedObjectResult("Account is unauthorized");
            }
            else
            {
                context.Result = new UnauthorizedObjectResult("Account is unauthorized");
            }
        }
        catch (Exception ex)
        {
            // The full message and stack trace go only to the static Serilog logger, and the
            // client gets a generic text.
            Log.Error("Error under HttpBasicAuthorizeAttribute:\n\n" + ex.Message + "\n\n" + ex.StackTrace);
            context.Result = new BadRequestObjectResult("Error On HttpBasicAuthorizeAttribute, check the logs for more information.");
        }
    }

    protected void HandleUnauthorizedRequest(HttpContext context)
    {
        context.Response.StatusCode = 401;
        context.Response.HttpContext.Features.Get<IHttpResponseFeature>().ReasonPhrase = "Unauthorized";
    }
}
