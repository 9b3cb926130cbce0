/*
 * Builds the XML document that the executor posts to register a transformation. The root
 * transformation_configuration first holds the transformation definition, fetched as raw XML from
 * the repository connector. After it comes a transformation_execution_configuration with the
 * user's ETL log level, safe_mode set to N, and a parameters list. The parameters are, in order,
 * DATASOURCEKEY, one entry per property of the connection JSON, and TARGET_PATH from the program
 * data service, each a parameter element with name and value children.
 */
using System;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json.Linq;
using RENLAREL.Exceptions;
using RENLAREL.Models;
using RENLAREL.Models.DatabaseSettings;
using Serilog;

namespace RENLAREL.Services.Integration.Pipelines;

/// <inheritdoc />
public class TransformationParamBuilder : ITransformationParamBuilder
{
    private readonly IRepositoryConnector _repositoryConnector;
    private readonly IProgramDataService _programDataService;
    private readonly IUserPreferenceService _userPreferenceService;

    public TransformationParamBuilder(IRepositoryConnector repositoryConnector, IProgramDataService programDataService,
        IUserPreferenceService userPreferenceService)
    {
        _repositoryConnector = repositoryConnector;
        _programDataService = programDataService;
        _userPreferenceService = userPreferenceService;
    }

    /// <summary>
    ///     Creates the Pentaho request param to run the ETL transformation.
    /// </summary>
    /// <param name="transformation"></param>
    /// <param name="dataSourceID"></param>
    /// <param name="dataSourceConnectionJson">The data source connection details.</param>
    /// <param name="connectionCredentials">The jupyter and repository connection credentials.</param>
    public async Task<XmlDocument> CreateXMLRequestParamAsync(string transformation, string dataSourceID,
        JObject dataSourceConnectionJson, ConnectionCredentials connectionCredentials)
    {
        // Create XML document
        var xmlDoc = new XmlDocument();

        var rootElement = xmlDoc.CreateElement("transformation_configuration");
        xmlDoc.AppendChild(rootElement);

        var transformationContent = xmlDoc.CreateDocumentFragment();
        // InnerXml parses the repository text, so content that is not a well-formed XML fragment
        // throws here and reaches the caller.
        transformationContent.InnerXml = _repositoryConnector.GetTransformationContent(transformation);

        // This finds the root appended just above, so the definition is placed ahead of the
        // execution settings that are appended at the end.
        xmlDoc.SelectSingleNode("transformation_configuration")!.AppendChild(transformationContent);

        var executionElement = xmlDoc.CreateElement("transformation_execution_configuration");

        var preferences = new UserPreferences();
        // Whatever string the preference service returns for these credentials is written into
        // log_level without any change.
        var logLevel = await _userPreferenceService.GetEtlLogLevel(connectionCredentials);
        var logLevelElement = xmlDoc.CreateElement("log_level");
        logLevelElement.InnerText = logLevel;
        executionElement.AppendChild(logLevelElement);

        var safeMode = xmlDoc.CreateElement("safe_mode");
        safeMode.InnerText = "N";
        executionElement.AppendChild(safeMode);

        var parametersElement = xmlDoc.CreateElement("parameters");

        // data source id
        var dataSourceIdParamElement = CreateXmlParameterElement(xmlDoc, "DATASOURCEKEY", dataSourceID);
        parametersElement.AppendChild(dataSourceIdParamElement);

        // add data source connection parameters
        parametersElement =
            CreateConnectionParams(xmlDoc, parametersElement, dataSourceConnectionJson, dataSourceID);

        // get staging path as data target for the job
        var targetPath = _programDataService.GetStagingPath(connectionCredentials.ServerName,
            connectionCredentials.ClusterName);
        // Only a null staging path stops the build; an empty string is accepted as the target.
        if (targetPath == null)
        {
            Log.Error("Error when retrieving the staging path as data target for the job.");
            throw new RenlarelException(
                "Error when retrieving the staging path as data target for the job.");
        }

        // add data target param
        var targetPathParamElement = CreateXmlParameterElement(xmlDoc, "TARGET_PATH", targetPath);
        parametersElement.AppendChild(targetPathParamElement);

        executionElement.AppendChild(parametersElement);
        rootElement.AppendChild(executionElement);

        return xmlDoc;
    }

    /// <summary>
    ///     Creates an XML element for job parameters.
    /// </summary>
    /// <param name="doc">The XmlDocument.</param>
    /// <param name="parameterName">The Parameter name.</param>
    /// <param name="parameterValue">The Parameter value.</param>
    private XmlElement CreateXmlParameterElement(XmlDocument doc, string parameterName, string parameterValue)
    {
        // Produces parameter containing name and value elements; because InnerText is used,
        // characters such as < and & in values are escaped and kept as text.
        var parameterElement = doc.CreateElement("parameter");

        var nameElement = doc.CreateElement("name");
        nameElement.InnerText = parameterName;

        var valueElement = doc.CreateElement("value");
        valueElement.InnerText = parameterValue;

        parameterElement.AppendChild(nameElement);
        parameterElement.AppendChild(valueElement);

        return parameterElement;
    }

    /// <summary>
    ///     Add or update connection details
    /// </summary>
    /// <param name="xmlDoc"></param>
    /// <param name="dataSourceConnectionJson">the new connection values</param>
    /// <param name="parametersElement">the existing parameter elements for the job</param>
    /// <param name="dataSourceID"></param>
    private XmlElement CreateConnectionParams(XmlDocument xmlDoc, XmlElement parametersElement,
        JObject dataSourceConnectionJson, string dataSourceID)
    {
        // A null connection JSON is reported as a missing data source with the given key.
        if (dataSourceConnectionJson == null)
        {
            throw new RenlarelException("No data source with key " + dataSourceID + " available.");
        }

        // Each top-level property becomes one parameter named by its key, in the JSON's property
        // order; a key equal to DATASOURCEKEY or TARGET_PATH adds a second entry with that name.
        foreach (var parameter in dataSourceConnectionJson)
        {
            var name = parameter.Key;
            var value = parameter.Value;

            // The string cast works for scalar values and gives null for a JSON null, while an
            // object or array value makes the cast throw.
            var parameterElement = CreateXmlParameterElement(xmlDoc, name, (string)value);
            parametersElement.AppendChild(parameterElement);
        }

        return parametersElement;
    }
}
