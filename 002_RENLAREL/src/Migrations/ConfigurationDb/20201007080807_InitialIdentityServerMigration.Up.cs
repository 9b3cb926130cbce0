using Microsoft.EntityFrameworkCore.Migrations;

namespace RENLAREL.Migrations.ConfigurationDb
{
    // The Up half of this partial migration.
    // The configuration store it migrates (IdentityServer8 stand-in ConfigurationDbContext) holds no tables, so there is nothing to create.
    public partial class InitialIdentityServerMigration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }
    }
}
