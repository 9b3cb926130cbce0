using IdentityServer8.Models;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.IdentityServer.Controllers.Account;

namespace RENLAREL.IdentityServer.Extensions
{
    /// <summary>
    /// Helpers of the sign-in controllers.
    /// </summary>
    public static class IdentityServerControllerExtensions
    {
        /// <summary>
        /// Whether the authorization request comes from a native client (its redirect URI is no http(s) address).
        /// </summary>
        public static bool IsNativeClient(this AuthorizationRequest context)
        {
            return context.RedirectUri != null
                && !context.RedirectUri.StartsWith("https", StringComparison.Ordinal)
                && !context.RedirectUri.StartsWith("http", StringComparison.Ordinal);
        }

        /// <summary>
        /// Shows a page that sends the browser on to the given address (used for native clients).
        /// </summary>
        public static IActionResult LoadingPage(this Controller controller, string viewName, string redirectUri)
        {
            controller.HttpContext.Response.StatusCode = 200;
            controller.HttpContext.Response.Headers["Location"] = "";

            return controller.View(viewName, new RedirectViewModel { RedirectUrl = redirectUri });
        }
    }
}
