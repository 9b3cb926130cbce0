/*
 * Declares running a named transformation against a data source given by ID and connection JSON,
 * with credentials.
 */
using RENLAREL.Models;
using Newtonsoft.Json.Linq;

namespace RENLAREL.Services.Integration.Pipelines
{
    public interface ITransformationExecutor
    {
        Task RunEtlTransformation(string transformation, string dataSourceID, JObject dataSourceConnectionJson, ConnectionCredentials connectionCredentials);
    }
}
