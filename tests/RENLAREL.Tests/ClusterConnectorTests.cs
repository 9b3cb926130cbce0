using Microsoft.Extensions.Configuration;
using RENLAREL.Models;
using RENLAREL.Services;
using Xunit;

namespace RENLAREL.Tests;

/// <summary>
/// How <see cref="ClusterConnector"/> composes the connection string of a planning database.
/// </summary>
public class ClusterConnectorTests
{
    private const string Section = "AppConfiguration:CoreSettings:DatabaseServers:SQL01:";

    private static readonly ConnectionCredentials Credentials = new()
    {
        ServerName = "SQL01",
        ClusterName = "PLANNING",
        Username = "DOMAIN\\anna"
    };

    private static ClusterConnector Connector(params (string Key, string Value)[] settings)
    {
        var values = new Dictionary<string, string>
        {
            [Section + "ConnectionString"] = "Data Source=db.local;Integrated Security=true;Encrypt=False",
            [Section + "RegisteredDatabases:0:Name"] = "PLANNING"
        };
        foreach (var (key, value) in settings)
        {
            values[Section + key] = value;
        }

        IConfiguration configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        return new ClusterConnector(new MsSqlService(), configuration);
    }

    private static IDictionary<string, string> Parts(string connectionString) =>
        new MsSqlService().DeserializeConnectionString(connectionString);

    [Fact]
    public void Registered_database_gets_its_catalog_and_the_server_login()
    {
        var parts = Parts(Connector().GetConnectionString(Credentials));

        Assert.Equal("db.local", parts["Data Source"]);
        Assert.Equal("true", parts["Integrated Security"]);
        Assert.Equal("False", parts["Encrypt"]);
        Assert.Equal("PLANNING", parts["Initial Catalog"]);
        Assert.Equal("DOMAIN\\anna", parts["Workstation ID"]);
    }

    [Fact]
    public void Database_with_own_login_uses_it_instead_of_windows_authentication()
    {
        var connector = Connector(("RegisteredDatabases:0:Username", "planner"), ("RegisteredDatabases:0:Password", "secret"));

        var parts = Parts(connector.GetConnectionString(Credentials));

        Assert.False(parts.ContainsKey("Integrated Security"));
        Assert.Equal("planner", parts["User ID"]);
        Assert.Equal("secret", parts["Password"]);
        Assert.Equal("PLANNING", parts["Initial Catalog"]);
    }

    [Fact]
    public void Windows_authentication_replaces_stored_login_and_catalog()
    {
        var connector = Connector(("ConnectionString", "Data Source=db.local;User ID=sa;Password=x;Initial Catalog=master"));

        var parts = Parts(connector.GetConnectionString(Credentials,
            new DatabaseServerAuthorization { AuthenticationType = DatabaseServerAuthentication.WindowsAuthentication }));

        Assert.Equal("true", parts["Integrated Security"]);
        Assert.False(parts.ContainsKey("User ID"));
        Assert.False(parts.ContainsKey("Password"));
        Assert.Equal("PLANNING", parts["Initial Catalog"]);
    }

    [Fact]
    public void Sql_server_authentication_uses_the_given_login()
    {
        var parts = Parts(Connector().GetConnectionString(Credentials, new DatabaseServerAuthorization
        {
            AuthenticationType = DatabaseServerAuthentication.SqlServerAuthentication,
            Username = "loader",
            Password = "pw"
        }));

        Assert.False(parts.ContainsKey("Integrated Security"));
        Assert.Equal("loader", parts["User ID"]);
        Assert.Equal("pw", parts["Password"]);
        Assert.Equal("PLANNING", parts["Initial Catalog"]);
    }

    [Fact]
    public void Managed_identity_adds_no_credentials()
    {
        var parts = Parts(Connector().GetConnectionString(Credentials, new DatabaseServerAuthorization
        {
            AuthenticationType = DatabaseServerAuthentication.UserAssignedManagedIdentityAuthentication
        }));

        Assert.False(parts.ContainsKey("Integrated Security"));
        Assert.False(parts.ContainsKey("User ID"));
        Assert.Equal("PLANNING", parts["Initial Catalog"]);
    }

    [Fact]
    public void Custom_connection_string_gets_catalog_and_workstation_unless_it_names_a_catalog()
    {
        var connector = Connector();

        var parts = Parts(connector.GetConnectionString(Credentials, "Data Source=other;Integrated Security=true"));
        Assert.Equal("PLANNING", parts["Initial Catalog"]);
        Assert.Equal("DOMAIN\\anna", parts["Workstation ID"]);

        const string withCatalog = "Data Source=other;Initial Catalog=STAGING";
        Assert.Equal(withCatalog, connector.GetConnectionString(Credentials, withCatalog));
    }
}
