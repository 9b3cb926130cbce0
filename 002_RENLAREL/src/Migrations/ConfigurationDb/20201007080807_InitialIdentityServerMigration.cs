using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace RENLAREL.Migrations.ConfigurationDb
{
    [DbContext(typeof(IdentityServer8.EntityFramework.DbContexts.ConfigurationDbContext))]
    [Migration("20201007080807_InitialIdentityServerMigration")]
    public partial class InitialIdentityServerMigration : Migration
    {
    }
}
