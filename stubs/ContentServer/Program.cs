// Stand-in Content Server: the calls the web app makes (module and connector lists and downloads, backup upload) on 127.0.0.1.
// It holds what backups upload to it (in memory): every uploaded module and connector becomes a new version with its own key;
// the lists offer the latest version of each, the downloads hand out the version of a key.
// Usage: ContentServer [--port 8090]
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ContentServerStandIn;

public static class Program
{
    private static readonly object Lock = new();
    private static readonly List<(long Key, string Name, JsonObject Item)> Modules = new();
    private static readonly List<(long Key, string Name, JsonObject Item)> Connectors = new();
    private static long nextKey = 1;

    public static void Main(string[] args)
    {
        var port = 8090;
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port")
                port = int.Parse(args[i + 1]);
        }

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, port));
        builder.Logging.ClearProviders();
        var app = builder.Build();

        app.MapPost("/upload/renlarel", async (HttpRequest request) =>
        {
            JsonObject backup;
            try
            {
                backup = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject;
            }
            catch (JsonException e)
            {
                return Results.BadRequest("The backup is no JSON: " + e.Message);
            }
            if (backup == null || string.IsNullOrEmpty((string)backup["DBName"]))
                return Results.BadRequest("The backup names no database.");

            lock (Lock)
            {
                foreach (var module in Items(backup["Modules"]))
                    Modules.Add((nextKey++, (string)module["ModuleName"], module));
                foreach (var connector in Items(backup["Connectors"]))
                    Connectors.Add((nextKey++, $"{connector["SourceSystemID"]}|{connector["SourceSystemType"]}|{connector["ModuleID"]}", connector));
            }
            return Results.Ok(new { Modules = Items(backup["Modules"]).Count(), Connectors = Items(backup["Connectors"]).Count() });
        });

        app.MapGet("/module/list", () => Latest(Modules).Select(m => new
        {
            ModuleVersionKey = m.Key,
            ModuleName = (string)m.Item["ModuleName"],
            ModuleType = (string)m.Item["ModuleType"],
            ModuleDescription = (string)m.Item["ModuleDescription"],
            ModuleVersion = (int?)m.Item["ModuleVersion"] ?? 0
        }));

        app.MapGet("/module/download/{key:long}", (long key) => Download(Modules, key, "Module"));

        app.MapGet("/moduleconnector/list", () => Latest(Connectors).Select(c => new
        {
            ConnectorVersionKey = c.Key,
            SourceSystemID = (string)c.Item["SourceSystemID"],
            SourceSystemType = (string)c.Item["SourceSystemType"],
            ModuleID = (string)c.Item["ModuleID"],
            Manufacturer = (string)c.Item["Manufacturer"],
            ConnectorShortDescription = (string)c.Item["ConnectorShortDescription"],
            ConnectorVersion = (int?)c.Item["ConnectorVersion"] ?? 0
        }));

        app.MapGet("/moduleconnector/download/{key:long}", (long key) => Download(Connectors, key, "Connector"));

        app.Run();
    }

    private static IEnumerable<JsonObject> Items(JsonNode list) => (list as JsonArray ?? []).OfType<JsonObject>();

    /// <summary>The latest version (highest key) of each module or connector.</summary>
    private static List<(long Key, string Name, JsonObject Item)> Latest(List<(long Key, string Name, JsonObject Item)> items)
    {
        lock (Lock)
            return items.GroupBy(i => i.Name).Select(g => g.MaxBy(i => i.Key)).OrderBy(i => i.Name).ToList();
    }

    /// <summary>A package of the version with the key: { "Module": [ ... ] } or { "Connector": [ ... ] }.</summary>
    private static IResult Download(List<(long Key, string Name, JsonObject Item)> items, long key, string packageName)
    {
        lock (Lock)
        {
            var item = items.FirstOrDefault(i => i.Key == key).Item;
            if (item == null)
                return Results.NotFound($"There is no {packageName.ToLowerInvariant()} version with key {key}.");
            return Results.Text(new JsonObject { [packageName] = new JsonArray(item.DeepClone()) }.ToJsonString(), "application/json");
        }
    }
}
