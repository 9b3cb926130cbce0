/*
 * Builds the XML request document for a transformation from the same inputs that
 * ITransformationExecutor.RunEtlTransformation takes.
 */
using RENLAREL.Models;
using Newtonsoft.Json.Linq;

namespace RENLAREL.Services.Integration.Pipelines
{
    public interface ITransformationParamBuilder
    {
        Task<System.Xml.XmlDocument> CreateXMLRequestParamAsync(string transformation, string dataSourceID, JObject dataSourceConnectionJson, ConnectionCredentials connectionCredentials);
    }
}
