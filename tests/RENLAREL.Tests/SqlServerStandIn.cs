using System.Diagnostics;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace RENLAREL.Tests;

/// <summary>
/// Starts the SQL Server stand-in (stubs/SqlServer) on a free loopback port with the app's database
/// (002_RENLAREL/Database), and gives the configuration the app reads its database servers from.
/// </summary>
public sealed class SqlServerStandIn : IDisposable
{
    public const string Server = "LOCAL";
    public const string Cluster = "TESTCLUSTER";

    private readonly Process process;
    private readonly string folder = Path.Combine(Path.GetTempPath(), "renlarel-db-" + Guid.NewGuid().ToString("N"));

    public SqlServerStandIn()
    {
        this.Port = StandInApp.FreePort();
        this.process = StandInApp.StartStub("SqlServer", this.Port, "--data", this.folder,
            "--database-source", Path.Combine(StandInApp.Root, "002_RENLAREL", "Database"), "--databases", Cluster);
    }

    public int Port { get; }

    public IConfiguration Configuration => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
    {
        [$"AppConfiguration:CoreSettings:DatabaseServers:{Server}:ConnectionString"] = $"Data Source=127.0.0.1,{this.Port};User ID=sa;Password=x;Encrypt=False",
        [$"AppConfiguration:CoreSettings:DatabaseServers:{Server}:RegisteredDatabases:0:Name"] = Cluster
    }).Build();

    /// <summary>
    /// Runs a plain SQL batch in the cluster database (e.g. to add the first administrator, whom the app cannot add).
    /// </summary>
    public void Execute(string sql)
    {
        using var connection = new SqlConnection($"Data Source=127.0.0.1,{this.Port};Initial Catalog={Cluster};User ID=sa;Password=x;Encrypt=False");
        connection.Open();
        using var command = new SqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        this.process.Kill();
        this.process.WaitForExit();
        // an app fixture may dispose its stand-in twice (on DisposeAsync and Dispose)
        if (Directory.Exists(this.folder))
            Directory.Delete(this.folder, true);
    }
}
