using IdentityModel;
using IdentityServer8;
using IdentityServer8.Events;
using IdentityServer8.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RENLAREL.Helpers;
using RENLAREL.IdentityServer.Controllers.Home;
using RENLAREL.IdentityServer.Extensions;
using RENLAREL.Models.AppConfiguration;
using System.Security.Claims;

namespace RENLAREL.IdentityServer.Controllers.Account
{
    /// <summary>
    /// Runs the roundtrip to an external identity provider and signs the returned user in locally.
    /// A local user is created on first login.
    /// </summary>
    [SecurityHeaders]
    [AllowAnonymous]
    public class ExternalController : Controller
    {
        private readonly UserManager<IdentityUser> _userManager;
        private readonly IIdentityServerInteractionService _interaction;
        private readonly ILogger<ExternalController> _logger;
        private readonly IEventService _events;
        private readonly List<ExternalIdentityProvider> _externalIdentityProviders;


        public ExternalController(
            UserManager<IdentityUser> userManager,
            IIdentityServerInteractionService interaction,
            IEventService events,
            ILogger<ExternalController> logger,
            IOptionsSnapshot<IdentityServerConfig> idsConfig)
        {
            _userManager = userManager;
            _interaction = interaction;
            _logger = logger;
            _events = events;
            // This keeps the list held by the options value itself, and Add appends the Zenrevex
            // provider to it. ProvisionExternalUser can then find that scheme too.
            _externalIdentityProviders = idsConfig.Value.ExternalIdentityProviders;
            if (idsConfig.Value.ZenrevexIdentityProvider != null)
            {
                _externalIdentityProviders.Add(idsConfig.Value.ZenrevexIdentityProvider);
            }
        }

        /// <summary>
        /// initiate roundtrip to external authentication provider
        /// </summary>
        [HttpGet]
        public IActionResult Challenge(string scheme, string returnUrl)
        {
            // An empty return URL falls back to the application root.
            if (string.IsNullOrEmpty(returnUrl)) returnUrl = "~/";

            // validate returnUrl - either it is a valid OIDC URL or back to a local page
            if (Url.IsLocalUrl(returnUrl) == false && _interaction.IsValidReturnUrl(returnUrl) == false)
            {
                // user might have clicked on a malicious link - should be logged
                throw new Exception("invalid return URL");
            }

            // start challenge and roundtrip the return URL and scheme 
            var props = new AuthenticationProperties
            {
                RedirectUri = Url.Action(nameof(Callback)),
                Items =
                {
                    { "returnUrl", returnUrl },
                    { "scheme", scheme }

                }
            };

            // Scheme and returnUrl travel in the authentication properties, so Callback reads them
            // back after the provider redirects.
            return Challenge(props, scheme);

        }

        /// <summary>
        /// Post processing of external authentication
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Callback()
        {
            // read external identity from the temporary cookie
            var result = await HttpContext.AuthenticateAsync(IdentityServerConstants.ExternalCookieAuthenticationScheme);
            // A missing or failed result from the temporary external cookie ends the login here.
            if (result?.Succeeded != true)
            {
                throw new Exception("External authentication error");
            }

            // Claims are formatted only when debug logging is on.
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                var externalClaims = result.Principal.Claims.Select(c => $"{c.Type}: {c.Value}");
                _logger.LogDebug("External claims: {@claims}", externalClaims);
            }

            // lookup our user and external provider info
            var (user, provider, providerUserId, claims) = await FindUserFromExternalProvider(result);
            if (user == null)
            {
                // this might be where you might initiate a custom workflow for user registration
                // in this sample we don't show how that would be done, as our sample implementation
                // simply auto-provisions new external user
                (user, var result_1) = await ProvisionExternalUser(provider, providerUserId, claims);
                // On failure the first Identity error goes into both the login failure event and
                // the error page.
                if (result_1?.Succeeded != true)
                {
                    var errMsg = result_1.Errors.FirstOrDefault();
                    await _events.RaiseAsync(new UserLoginFailureEvent(user.UserName, errMsg.Code, true));
                    return View("Error", new ErrorViewModel(errMsg.Description));
                }
            }

            // this allows us to collect any additional claims or properties
            // for the specific protocols used and store them in the local auth cookie.
            // this is typically used to store data needed for signout from those protocols.
            var additionalLocalClaims = new List<Claim>();
            // The session id and id_token gathered here go into the local cookie for later
            // sign-out.
            var localSignInProps = new AuthenticationProperties();
            ProcessLoginCallback(result, additionalLocalClaims, localSignInProps);

            // issue authentication cookie for user
            var isuser = new IdentityServerUser(user.Id)
            {
                DisplayName = user.UserName,
                IdentityProvider = provider,
                AdditionalClaims = additionalLocalClaims
            };

            // The local cookie is issued first, and the temporary external cookie is removed only
            // after its data has been copied out.
            await HttpContext.SignInAsync(isuser, localSignInProps);

            // delete temporary cookie used during external authentication
            await HttpContext.SignOutAsync(IdentityServerConstants.ExternalCookieAuthenticationScheme);

            // retrieve return URL
            var returnUrl = result.Properties.Items["returnUrl"] ?? "~/";

            // check if external login is in the context of an OIDC request
            var context = await _interaction.GetAuthorizationContextAsync(returnUrl);
            // context is null outside an OIDC request, so the client id is then null.
            await _events.RaiseAsync(new UserLoginSuccessEvent(provider, providerUserId, user.Id, user.UserName, true, context?.Client.ClientId));

            if (context != null)
            {
                // Native clients get a loading page that performs the redirect instead of a plain
                // redirect response.
                if (context.IsNativeClient())
                {
                    // The client is native, so this change in how to
                    // return the response is for better UX for the end user.
                    return this.LoadingPage("Redirect", returnUrl);
                }
            }

            // returnUrl was checked in Challenge before it was stored in the properties.
            return Redirect(returnUrl);
        }

        /// <summary>
        /// Returns a null user when no local account is linked to this provider and id. The other
        /// values are still filled for provisioning.
        /// </summary>
        private async Task<(IdentityUser user, string provider, string providerUserId, IEnumerable<Claim> claims)>
            FindUserFromExternalProvider(AuthenticateResult result)
        {
            var externalUser = result.Principal;

            // try to determine the unique id of the external user (issued by the provider)
            // the most common claim type for that are the sub claim and the NameIdentifier
            // depending on the external provider, some other claim type might be used
            var userIdClaim = externalUser.FindFirst(JwtClaimTypes.Subject) ??
                              externalUser.FindFirst(ClaimTypes.NameIdentifier) ??
                              throw new Exception("Unknown userid");

            var claims = externalUser.Claims.ToList();
            // The id claim is dropped, so only the remaining claims are searched for a username.
            claims.Remove(userIdClaim);

            // The provider is the scheme round-tripped from Challenge.
            var provider = result.Properties.Items["scheme"];
            var providerUserId = userIdClaim.Value;

            // find external user
            var user = await _userManager.FindByLoginAsync(provider, providerUserId);

            return (user, provider, providerUserId, claims);
        }

        /// <summary>
        /// Creates a local user named from the provider's configured username claim, or
        /// ClaimTypes.Name by default. It then links the external login to that user.
        /// </summary>
        private async Task<(IdentityUser user, IdentityResult result)> ProvisionExternalUser(string provider, string providerUserId, IEnumerable<Claim> claims)
        {
            // The scheme match is ordinal and case-sensitive.
            var externalProvider = _externalIdentityProviders.FirstOrDefault(s => s.Scheme.Equals(provider)) ?? throw new Exception("Unknown provider");
            var baseUsernameClaimToSeekOut = externalProvider.Claims?.UserName;
            var userNameClaimToLookFor = !string.IsNullOrEmpty(baseUsernameClaimToSeekOut) ? baseUsernameClaimToSeekOut : ClaimTypes.Name;
            var possiblyValidEmailUserNames = claims.Where(c => c.Type == userNameClaimToLookFor).Select(c => c.Value).ToList();
            var userName = possiblyValidEmailUserNames.FirstOrDefault(EmailHelper.IsValidEmail) ?? possiblyValidEmailUserNames.FirstOrDefault();

            if (userName == null)
            {
                var errorMessage = "Cannot find claim that would represent username value";
                var externalClaims = claims.Select(c => $"{c.Type}: {c.Value}");
                Serilog.Log.Warning("{BaseUserNameClaimErrorMessage}, external claims found instead:\n{ExternalClaims}", errorMessage, externalClaims);
                // With no matching claim, provisioning stops with an exception rather than an
                // IdentityResult.
                throw new Exception($"{errorMessage} (specified in 'UserName' property of given ExternalProvider)");
            }

            var user = new IdentityUser(userName);
            var result = await _userManager.CreateAsync(user);
            // The login is linked only after the user was created. Either failure is returned in
            // result.
            if (result.Succeeded)
            {
                // The provider scheme also serves as the login's display name.
                result = await _userManager.AddLoginAsync(user, new(provider, providerUserId, provider));
            }

            return (user, result);
        }

        /// <summary>
        /// Copies the external session id claim and id_token into the local sign-in so sign-out can
        /// use them later.
        /// </summary>
        private void ProcessLoginCallback(AuthenticateResult externalResult, List<Claim> localClaims, AuthenticationProperties localSignInProps)
        {
            // if the external system sent a session id claim, copy it over
            // so we can use it for single sign-out
            var sid = externalResult.Principal.Claims.FirstOrDefault(x => x.Type == JwtClaimTypes.SessionId);
            if (sid != null)
            {
                localClaims.Add(new Claim(JwtClaimTypes.SessionId, sid.Value));
            }

            // if the external provider issued an id_token, we'll keep it for signout
            var id_token = externalResult.Properties.GetTokenValue("id_token");
            if (id_token != null)
            {
                localSignInProps.StoreTokens(new[] { new AuthenticationToken { Name = "id_token", Value = id_token } });
            }
        }
    }
}
