/*
 * Builds the XML job_configuration request for a Pentaho job pipeline step.
 * CreatePentahoJobXMLRequestParamAsync stores the step's details in PentahoJobStepDetails, and
 * CreatePentahoJobJSONParam later reads that property, so the private helpers depend on the entry
 * method running first. The request embeds a shared skeleton job, a log level from user
 * preferences, and two parameters. CONFIG holds a JSON string with the resolved data source, data
 * target and step parameters. CUSTOM_JOB holds the job path.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RENLAREL.Exceptions;
using RENLAREL.Models;
using RENLAREL.Models.DatabaseSettings;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Models.Parameters;
using RENLAREL.Services.Integration.DataSources;
using RENLAREL.Services.Parameters;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml;

namespace RENLAREL.Services.Integration.Pipelines
{
    public class ProcessParamBuilder : IProcessParamBuilder
    {
        /// <summary>
        /// A step parameter value that starts with this prefix refers to a global parameter:
        /// "$REGION" resolves through the global parameter whose ParameterID is "REGION".
        /// </summary>
        private const string ParameterValuePrefix = "$";

        private readonly IDataSourceResolver _dataSourceResolver;
        private readonly IRepositoryConnector _repositoryConnector;
        private readonly IUserPreferenceService _userPreferenceService;
        private readonly IParametersService _parametersService;
        private readonly IDataSourceService _dataSourceService;

        /// <summary>
        /// Set on each call to CreatePentahoJobXMLRequestParamAsync and read by
        /// CreatePentahoJobJSONParam while the request is being built.
        /// </summary>
        public PentahoJobStepDetails PentahoJobStepDetails { get; set; }

        public ProcessParamBuilder(IDataSourceResolver dataSourceResolver,
            IRepositoryConnector repositoryConnector,
            IUserPreferenceService userPreferenceService,
            IParametersService parametersService,
            IDataSourceService dataSourceService)
        {
            _dataSourceResolver = dataSourceResolver;
            _repositoryConnector = repositoryConnector;
            _userPreferenceService = userPreferenceService;
            _parametersService = parametersService;
            _dataSourceService = dataSourceService;
        }

        public async System.Threading.Tasks.Task<XmlDocument> CreatePentahoJobXMLRequestParamAsync(PipelineStep step, ConnectionCredentials connectionCredentials)
        {
            // The as cast gives null for any other kind of step details, so the check below
            // rejects those steps.
            PentahoJobStepDetails = step.StepDetails as PentahoJobStepDetails;

            if (PentahoJobStepDetails == null)
            {
                throw new RenlarelException("Step contains no pentaho job step details.");
            }

            // Create a new XML document
            XmlDocument xmlDoc = new XmlDocument();

            // Create the root element <job_configuration>
            XmlElement rootElement = xmlDoc.CreateElement("job_configuration");
            // The root is attached before the skeleton is added, because SelectSingleNode below
            // finds it by name through the document.
            xmlDoc.AppendChild(rootElement);

            // Setting InnerXml on the fragment parses the raw skeleton text into nodes, and
            // malformed text throws an XmlException at that point.
            XmlDocumentFragment skeletonJobFragment = xmlDoc.CreateDocumentFragment();

            // Use XmlDocumentFragment.InnerXml to make it easy to add raw xml
            skeletonJobFragment.InnerXml = _repositoryConnector.GetSharedSkeletonJob();

            // Append the fragment to the root element
            xmlDoc.SelectSingleNode("job_configuration").AppendChild(skeletonJobFragment);

            // Create the <job_execution_configuration> element
            XmlElement executionElement = xmlDoc.CreateElement("job_execution_configuration");

            UserPreferences userPrefs = new UserPreferences();

            XmlElement logLevelElement = xmlDoc.CreateElement("log_level");
            // The log level is read per connection from the stored user preferences.
            logLevelElement.InnerText = await _userPreferenceService.GetEtlLogLevel(connectionCredentials);
            executionElement.AppendChild(logLevelElement);

            XmlElement safeModeElement = xmlDoc.CreateElement("safe_mode");
            safeModeElement.InnerText = "N";
            executionElement.AppendChild(safeModeElement);

            // Create <parameters> element
            XmlElement parametersElement = xmlDoc.CreateElement("parameters");
            // InnerText escapes the JSON string, so CONFIG is stored as text and not as nested
            // markup.
            XmlElement paramElement1 = CreateXmlParameterElement(
                xmlDoc,
                "CONFIG",
                await CreatePentahoJobJSONParam(connectionCredentials));
            parametersElement.AppendChild(paramElement1);

            // Create the <parameter> element for the custom job
            XmlElement paramElement2 = CreateXmlParameterElement(xmlDoc, "CUSTOM_JOB", PentahoJobStepDetails.PentahoJobPath);
            parametersElement.AppendChild(paramElement2);

            // Append the <parameters> element to the <job_execution_configuration> element
            executionElement.AppendChild(parametersElement);

            // Append the <job_execution_configuration> element to the root element
            rootElement.AppendChild(executionElement);

            // Resulting shape: job_configuration holds the skeleton nodes, then
            // job_execution_configuration with log_level, safe_mode and parameters.
            return xmlDoc;
        }

        /// <summary>
        /// The returned parameter element is not yet attached to the tree, so the caller must
        /// append it where it belongs.
        /// </summary>
        private XmlElement CreateXmlParameterElement(XmlDocument doc, string parameterName, string parameterValue)
        {
            // Create a <parameter> element with child elements <name> and <value>
            XmlElement parameterElement = doc.CreateElement("parameter");
            XmlElement nameElement = doc.CreateElement("name");
            XmlElement valueElement = doc.CreateElement("value");

            nameElement.InnerText = parameterName;
            valueElement.InnerText = parameterValue;

            parameterElement.AppendChild(nameElement);
            parameterElement.AppendChild(valueElement);

            return parameterElement;
        }

        private async System.Threading.Tasks.Task<string> CreatePentahoJobJSONParam(ConnectionCredentials connectionCredentials)
        {
            // A null data source or target ID yields null here, which appears as a JSON null for
            // "datasource" or "datatarget".
            JObject dataSourceJSONObject = await GetJSONConnectionParam(connectionCredentials, PentahoJobStepDetails.DataSourceID);
            JObject dataTargetJSONObject = await GetJSONConnectionParam(connectionCredentials, PentahoJobStepDetails.DataTargetID);
            IDictionary<string, object> parameters = await this.GetParameters(connectionCredentials, PentahoJobStepDetails);

            JObject returnObject = new JObject(
                new JProperty("datasource", dataSourceJSONObject),
                new JProperty("datatarget", dataTargetJSONObject),
                new JProperty("parameters", JObject.FromObject(parameters))
                );

            // The default ToString writes indented JSON.
            return returnObject.ToString();
        }

        private async System.Threading.Tasks.Task<JObject> GetJSONConnectionParam(ConnectionCredentials connectionCredentials, string dataSourceID = null)
        {
            if (dataSourceID == null)
                return null;

            var dataSource = await this._dataSourceService.GetDataSource(connectionCredentials, dataSourceID);
            if (dataSource == null)
                throw new RenlarelException("No data source with key " + dataSourceID + " available.");

            // The stored connection JSON is deserialized according to the source type, and that
            // connection object then produces its own JSON form keyed by the ID.
            var dataSourceConnection = await this._dataSourceResolver.DeserializeDataSourceConnection(connectionCredentials, dataSource.SourceType, dataSource.ConnectionValuesJSON);

            return dataSourceConnection.GetJSONConnectionParam(dataSourceID);
        }

        private async System.Threading.Tasks.Task<IDictionary<string, object>> GetParameters(ConnectionCredentials connectionCredentials, PentahoJobStepDetails stepDetails)
        {
            var globalParameters = await _userPreferenceService.GetPipelineGlobalParameters(connectionCredentials);

            // ExpandoObject is used as a dictionary, so JObject.FromObject turns each key into a
            // JSON property. Add throws ArgumentException if two step parameters share a name.
            IDictionary<string, object> paramsObj = new ExpandoObject();

            foreach (var parameter in stepDetails.Parameters)
            {
                // Every value is an array, so a parameter appears as "P": ["a"] or "P": [5].
                paramsObj.Add(parameter.Name, this.GetParameterValue(parameter, globalParameters));
            }

            return paramsObj;
        }

        private object[] GetParameterValue(StepDetailsParameter parameter, IEnumerable<Parameter> globalParameters)
        {
            // A null value, or one without the prefix, is passed through as a literal.
            if (parameter.Value == null || !parameter.Value.StartsWith(ParameterValuePrefix))
                return GetValue(parameter);

            // If no global parameter matches, or the list is null, a null global parameter is
            // passed on to GetParameterActiveValues.
            var globalParameter = globalParameters?.FirstOrDefault(x => ParameterValuePrefix + x?.ParameterID == parameter.Value);
            var parameterValue = this._parametersService.GetParameterActiveValues(globalParameter);
            return parameterValue;
        }

        private object[] GetValue(StepDetailsParameter parameter)
        {
            object value = parameter.Value;

            // Only non-empty values of numeric parameters are converted. With NumberStyles.Number
            // and the invariant culture, "1,234" becomes 1234 and "12.00" becomes 12. "12.5" fails
            // the int parse and stays the string.
            if (!string.IsNullOrEmpty((string)value) && parameter.Type == "numeric")
            {
                if (int.TryParse(value as string, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out int result))
                    value = result;
            }

            // Wrapping the value in a one-element array gives literal values the same array form
            // as the active values of global parameters.
            return new[] { value };
        }
    }
}
