// Stand-in for IdentityServer8.EntityFramework (not served): the store options and the two database contexts,
// which hold no entities of their own (the stand-in keeps no clients or grants).
using System;
using Microsoft.EntityFrameworkCore;

namespace IdentityServer8.EntityFramework.Options
{
    public class OperationalStoreOptions
    {
        public Action<DbContextOptionsBuilder> ConfigureDbContext { get; set; }
    }

    public class ConfigurationStoreOptions
    {
        public Action<DbContextOptionsBuilder> ConfigureDbContext { get; set; }
    }
}

namespace IdentityServer8.EntityFramework.DbContexts
{
    public class ConfigurationDbContext : DbContext
    {
        public ConfigurationDbContext(DbContextOptions<ConfigurationDbContext> options)
            : base(options)
        {
        }
    }

    public class PersistedGrantDbContext : DbContext
    {
        public PersistedGrantDbContext(DbContextOptions<PersistedGrantDbContext> options)
            : base(options)
        {
        }
    }
}
