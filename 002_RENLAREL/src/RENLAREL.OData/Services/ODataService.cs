/*
 * Runs stored procedures through the cluster connector and turns their rows into OData entities.
 * Each call targets the procedure name prefixed with "odata.", using credentials rebuilt from
 * server and cluster with a fixed username. Each returned row becomes an entity whose key is its
 * zero-based position and whose properties are the row's columns. Reads pass no parameters. Posts
 * pass the body as a single postBody parameter, serialized to JSON in the dynamic overload.
 */
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.OData.Models;
using RENLAREL.Services;

namespace RENLAREL.OData.Services;

public class ODataService(IClusterConnector clusterConnector) : IODataService
{
    public async Task<IReadOnlyCollection<RenlarelOData>> GetEntities(ConnectionCredentials connectionCredentials, string procedure)
    {
        var renlarelODataConnectionCredentials = GetODataConnectionCredentials(connectionCredentials);

        var rawResult = await clusterConnector.GetDyn(
            renlarelODataConnectionCredentials,
            $"odata.{procedure}",
            new { }
        ).ToData<IReadOnlyCollection<IDictionary<string, dynamic>>>();

        return MapToRenlarelOData(rawResult);
    }

    public async Task<RenlarelOData> GetSingleEntity(ConnectionCredentials connectionCredentials, string procedure, int key)
    {
        // Looking up one entity loads the whole result set first, because keys exist only as row
        // positions.
        var renlarelODataList = await GetEntities(connectionCredentials, procedure);
        // Example: key 2 is the third row of a fresh load, and a key beyond the last row gives
        // null. Positions are unique, so SingleOrDefault never finds two matches.
        return renlarelODataList.SingleOrDefault(d => d.Id.Equals(key));
    }

    public async Task<IReadOnlyCollection<RenlarelOData>> PostEntity(
        ConnectionCredentials connectionCredentials,
        string procedure,
        dynamic postBody)
    {
        var renlarelODataConnectionCredentials = GetODataConnectionCredentials(connectionCredentials);

        // The procedure receives the body as JSON text, so the parsed object from the body binder
        // goes back to a JSON string here.
        dynamic postBodyAsJson = JsonConvert.SerializeObject(postBody);

        var rawResult = await clusterConnector.GetDyn(
            renlarelODataConnectionCredentials,
            $"odata.{procedure}",
            new { postBody = postBodyAsJson }
        ).ToData<IReadOnlyCollection<IDictionary<string, dynamic>>>();

        return MapToRenlarelOData(rawResult);
    }

    public async Task<IReadOnlyCollection<RenlarelOData>> PostEntity(
        ConnectionCredentials connectionCredentials,
        string procedure,
        string postBody)
    {
        var renlarelODataConnectionCredentials = GetODataConnectionCredentials(connectionCredentials);

        // The string body is passed through unchanged, so a plain-text request reaches the
        // procedure as sent.
        var rawResult = await clusterConnector.GetDyn(
            renlarelODataConnectionCredentials,
            $"odata.{procedure}",
            new { postBody }).ToData<IReadOnlyCollection<IDictionary<string, dynamic>>>();

        return MapToRenlarelOData(rawResult);
    }

    private static ConnectionCredentials GetODataConnectionCredentials(
        ConnectionCredentials connectionCredentials)
    {
        // OData has an application-level authorization setup via ODataActionFilter attribute
        return new ConnectionCredentials
        {
            ServerName = connectionCredentials.ServerName,
            ClusterName = connectionCredentials.ClusterName,
            Username = "SQL"
        };
    }

    private static List<RenlarelOData> MapToRenlarelOData(IReadOnlyCollection<IDictionary<string, dynamic>> data)
    {
        // Ids are assigned by position after the procedure returns, so the same row can get a
        // different id if the procedure returns rows in another order.
        return data
            .Select((value, i) => (i, value))
            .Select(row => new RenlarelOData
            {
                Id = row.i,
                Properties = row.value
            }).ToList();
    }
}
