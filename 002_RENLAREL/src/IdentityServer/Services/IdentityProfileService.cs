using System.Security.Claims;
using IdentityModel;
using IdentityServer8.Models;
using IdentityServer8.Services;
using Microsoft.AspNetCore.Identity;

namespace RENLAREL.IdentityServer.Services
{
    /// <summary>
    /// Puts the user's name, email and stored claims into the tokens, and keeps locked-out or deleted users out.
    /// </summary>
    public class IdentityProfileService : IProfileService
    {
        private readonly UserManager<IdentityUser> _userManager;

        public IdentityProfileService(UserManager<IdentityUser> userManager)
        {
            _userManager = userManager;
        }

        public async Task GetProfileDataAsync(ProfileDataRequestContext context)
        {
            var user = await FindUser(context.Subject);
            if (user == null)
            {
                return;
            }

            var claims = new List<Claim>
            {
                new Claim(JwtClaimTypes.Name, user.UserName ?? string.Empty),
            };

            if (!string.IsNullOrEmpty(user.Email))
            {
                claims.Add(new Claim(JwtClaimTypes.Email, user.Email));
            }

            claims.AddRange(await _userManager.GetClaimsAsync(user));

            var requested = context.RequestedClaimTypes?.ToList() ?? new List<string>();
            context.IssuedClaims.AddRange(requested.Count == 0 ? claims : claims.Where(c => requested.Contains(c.Type)));
        }

        public async Task IsActiveAsync(IsActiveContext context)
        {
            var user = await FindUser(context.Subject);
            context.IsActive = user != null && !await _userManager.IsLockedOutAsync(user);
        }

        private async Task<IdentityUser> FindUser(ClaimsPrincipal subject)
        {
            var subjectId = subject?.FindFirst(JwtClaimTypes.Subject)?.Value ?? subject?.FindFirst(ClaimTypes.NameIdentifier)?.Value;

            return subjectId == null ? null : await _userManager.FindByIdAsync(subjectId);
        }
    }
}
