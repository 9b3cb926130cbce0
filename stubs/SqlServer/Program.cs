// Stand-in SQL Server: entry point. Listens on 127.0.0.1 and serves each client in a Session.
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn;

public static class Program
{
    public const string ServerName = "RENLAREL-SQL-STANDIN";

    /// <summary>
    /// Usage: SqlServer [--port 14330] [--data DIR] [--database-source DIR] [--databases A,B] [--verbose]
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        int port = 14330;
        string data = Path.Combine(Path.GetTempPath(), "renlarel-sql");
        string? source = null;
        var databases = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            string value = i + 1 < args.Length ? args[i + 1] : "";
            switch (args[i])
            {
                case "--port": port = int.Parse(value); i++; break;
                case "--data": data = value; i++; break;
                case "--database-source": source = value; i++; break;
                case "--databases": databases.AddRange(value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)); i++; break;
                case "--verbose": Engine.Verbose = true; break;
                default: Console.Error.WriteLine($"unknown argument {args[i]}"); return 2;
            }
        }

        var engine = new Engine(data, source);
        foreach (string database in databases)
        {
            engine.EnsureDatabase(database);
        }

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, data in {Path.GetFullPath(data)}, TLS certificate {Tls.Certificate.Subject} ({Tls.Certificate.Thumbprint})");
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                try
                {
                    using (client)
                    {
                        await new Session(client.GetStream(), engine).RunAsync();
                    }
                }
                catch (Exception ex) when (ex is IOException or EndOfStreamException or ObjectDisposedException)
                {
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"session failed: {ex}");
                }
            });
        }
    }
}
