// Stand-in SMTP server: entry point. Listens on 127.0.0.1 and serves each client in a Session.
using System.Net;
using System.Net.Sockets;

namespace SmtpListener;

public static class Program
{
    /// <summary>
    /// Usage: SmtpListener [--port 25] --folder DIR [--user NAME --password PASSWORD]
    /// Without --user, any login is accepted.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        int port = 25;
        string? folder = null;
        string? user = null;
        string? password = null;
        for (int i = 0; i < args.Length; i++)
        {
            string value = i + 1 < args.Length ? args[i + 1] : "";
            switch (args[i])
            {
                case "--port": port = int.Parse(value); i++; break;
                case "--folder": folder = value; i++; break;
                case "--user": user = value; i++; break;
                case "--password": password = value; i++; break;
                default: Console.Error.WriteLine($"unknown argument {args[i]}"); return 2;
            }
        }

        if (folder == null)
        {
            Console.Error.WriteLine("usage: SmtpListener [--port 25] --folder DIR [--user NAME --password PASSWORD]");
            return 2;
        }

        Directory.CreateDirectory(folder);
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SMTP listener on 127.0.0.1:{port}, messages go to {Path.GetFullPath(folder)}");
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                try
                {
                    using (client)
                    {
                        await new Session(client.GetStream(), folder, user, password).RunAsync();
                    }
                }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException)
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
