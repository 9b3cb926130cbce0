// Stand-in for the Azure Files service (Azurite 3 has no File-share service): entry point. Serves the folders of --root as
// the file shares of one storage account on 127.0.0.1, over the File REST calls that Azure.Storage.Files.Shares makes.
using System.Net;

namespace AzureFileShareStandIn;

public static class Program
{
    /// <summary>
    /// Usage: AzureFileShare [--port 10003] [--root DIR] [--account NAME] [--key BASE64]
    /// (default account and key: Azurite's well-known development account devstoreaccount1).
    /// </summary>
    public static int Main(string[] args)
    {
        int port = 10003;
        string root = Path.Combine(Path.GetTempPath(), "azure-file-shares");
        string account = "devstoreaccount1";
        string key = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--root": root = args[i + 1]; break;
                case "--account": account = args[i + 1]; break;
                case "--key": key = args[i + 1]; break;
                default: Console.Error.WriteLine($"unknown argument {args[i]}"); return 2;
            }
        }

        Directory.CreateDirectory(root);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        var service = new FileService(Path.GetFullPath(root), account, Convert.FromBase64String(key));
        app.Run(service.Handle);
        app.Start();
        Console.WriteLine($"Azure file share stand-in: account {account}, shares in {root}, http://127.0.0.1:{port}/{account}");
        app.WaitForShutdown();
        return 0;
    }
}
