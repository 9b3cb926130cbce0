/*
 * Declares asynchronous building of an XML request document for one pipeline step's job, using the
 * given credentials.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;

namespace RENLAREL.Services.Integration.Pipelines
{
    public interface IProcessParamBuilder
    {
        Task<System.Xml.XmlDocument> CreatePentahoJobXMLRequestParamAsync(PipelineStep step, ConnectionCredentials connectionCredentials);
    }
}
