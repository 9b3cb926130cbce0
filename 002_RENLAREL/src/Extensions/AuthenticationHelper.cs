
/*
 * Adds middleware that lets dashboard export form posts carry their authorization token in a form
 * field instead of a header.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;


using System.Net.Http.Headers;
using System.Web;

using static System.Net.Mime.MediaTypeNames;

namespace RENLAREL.Helpers;
public static class AuthenticationHelper
{
    public static void UseDashboardAuthorization(this IApplicationBuilder builder)
    {                                  
        builder.Use(async (context, next) =>
        {
            if(context.Request.HasFormContentType)
            { 
                if (context.Request.Path.Value.StartsWith("/api/Dashboard/"))
                {
                    if(context.Request.Path.Value.EndsWith("/data/PerformExportAction"))
                    {
                        // The field value is URL-decoded and added as an Authorization header, so
                        // components later in the pipeline read it like a normal header.
                        context.Request.Headers.Add("Authorization", HttpUtility.UrlDecode(context.Request.Form["Authorization"]));
                    }
                }
            }

            // Every request continues down the pipeline, whether it matched or not.
            await next();
        });
    }
}
