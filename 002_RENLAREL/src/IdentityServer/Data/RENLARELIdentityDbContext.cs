using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace RENLAREL.IdentityServer
{
    /// <summary>
    /// The ASP.NET Identity store (users, roles, logins, claims) of the sign-in service.
    /// </summary>
    public class RENLARELIdentityDbContext : IdentityDbContext<IdentityUser, IdentityRole, string>
    {
        public RENLARELIdentityDbContext(DbContextOptions<RENLARELIdentityDbContext> options)
            : base(options)
        {
        }
    }
}
