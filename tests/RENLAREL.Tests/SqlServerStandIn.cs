using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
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

    public SqlServerStandIn()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        this.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "RENLAREL.sln")))
            root = Path.GetDirectoryName(root);
        var data = Path.Combine(Path.GetTempPath(), "renlarel-db-" + this.Port);
        var server = Directory.GetFiles(Path.Combine(root, "stubs", "SqlServer", "bin"), "SqlServer.dll", SearchOption.AllDirectories).First();

        this.process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { server, "--port", this.Port.ToString(), "--data", data, "--database-source", Path.Combine(root, "002_RENLAREL", "Database"), "--databases", Cluster },
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });
        for (var i = 0; i < 100 && !this.Accepts(); i++)
            Thread.Sleep(100);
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

    private bool Accepts()
    {
        try
        {
            using var client = new TcpClient("127.0.0.1", this.Port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        this.process.Kill();
        this.process.WaitForExit();
    }
}
