// Stand-in for IdentityServer8.Models (not served): the authorization request the interaction service answers
// with, and the contexts a profile service (IProfileService) is given.
using System.Collections.Generic;
using System.Security.Claims;

namespace IdentityServer8.Models
{
    public class Client
    {
        public string ClientId { get; set; }
    }

    public class AuthorizationRequest
    {
        public Client Client { get; set; }

        public string RedirectUri { get; set; }
    }

    public class ProfileDataRequestContext
    {
        public ClaimsPrincipal Subject { get; set; }

        public IEnumerable<string> RequestedClaimTypes { get; set; } = new List<string>();

        public List<Claim> IssuedClaims { get; set; } = new List<Claim>();
    }

    public class IsActiveContext
    {
        public IsActiveContext(ClaimsPrincipal subject)
        {
            this.Subject = subject;
        }

        public ClaimsPrincipal Subject { get; set; }

        public bool IsActive { get; set; } = true;
    }
}
