/*
 * Runs a transformation on a remote Carte service over HTTP and waits until it ends.
 * RunEtlTransformation first has the injected param builder produce the XML configuration and
 * posts it to registerTrans to get a transformation ID. It then posts startTrans with that ID and
 * polls transStatus until the reported status leaves the set of in-progress values. Each request
 * builds its own HttpClient and a Basic Authorization header from the same credential bytes, using
 * the base URL in CoreSettings. Failures are logged through Serilog and end as a RenlarelException
 * or as the original exception rethrown.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using RENLAREL.Exceptions;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using Serilog;

namespace RENLAREL.Services.Integration.Pipelines;

/// <inheritdoc />
public class TransformationExecutor : ITransformationExecutor
{
    private readonly ITransformationParamBuilder _transformationParamBuilder;

    private readonly CoreSettings _coreSettings;

    public TransformationExecutor(IOptionsSnapshot<CoreSettings> coreSettings,
        ITransformationParamBuilder transformationParamBuilder)
    {
        _transformationParamBuilder = transformationParamBuilder;
        // Value is read once here, so later changes to the options are not seen by this instance;
        // CarteServiceURL from it is the base of every request URI.
        _coreSettings = coreSettings.Value;
    }

    /// <summary>
    ///     Runs an ETL transformation.
    /// </summary>
    /// <param name="transformation">The transformation name.</param>
    /// <param name="dataSourceID">The data source ID.</param>
    /// <param name="dataSourceConnectionJson">The data source connection details.</param>
    /// <param name="connectionCredentials">The jupyter and repository connection credentials.</param>
    /// <returns></returns>
    public async Task RunEtlTransformation(string transformation, string dataSourceID,
        JObject dataSourceConnectionJson,
        ConnectionCredentials connectionCredentials)
    {
        // Registration has to finish before the start call, because the start needs the ID it
        // returns; any exception from either step is logged with its message and rethrown
        // unchanged.
        try
        {
            var transformationId = await RegisterPentahoTransformationAsync(transformation, dataSourceID,
                dataSourceConnectionJson, connectionCredentials);
            // If the registration reply had no id element, the ID is an empty string and is still
            // sent to startTrans.
            await StartPentahoTransformationAsync(transformationId);
        }
        catch (Exception e)
        {
            Log.Error("Error while executing Pentaho transformation: " + e.Message);
            throw;
        }
    }

    /// <summary>
    /// Returns the Carte service credentials encoded as ISO-8859-1.
    /// </summary>
    /// <returns></returns>
    private byte[] BuildAuthenticationDetails()
    {
        // These bytes are the user:password pair that each request Base64-encodes into its Basic
        // Authorization header.
        return Encoding.GetEncoding("ISO-8859-1").GetBytes("<CARTE_USER>:<CARTE_PASSWORD>");
    }

    /// <summary>
    ///     Registers a pentaho transformation.
    /// </summary>
    /// <param name="transformation">Transformation to register</param>
    /// <param name="dataSourceID">The data source ID.</param>
    /// <param name="dataSourceConnectionJson">The data source connection details.</param>
    /// <param name="connectionCredentials">The jupyter and repository connection credentials.</param>
    /// <returns>The transformation ID.</returns>
    /// <exception cref="RenlarelException"></exception>
    private async Task<string> RegisterPentahoTransformationAsync(string transformation, string dataSourceID,
        JObject dataSourceConnectionJson,
        ConnectionCredentials connectionCredentials)
    {
        var serverUri = _coreSettings.CarteServiceURL;

        XmlDocument xmlDoc;
        try
        {
            // Builder failures are logged without the exception details and rethrown as they are.
            xmlDoc = await _transformationParamBuilder.CreateXMLRequestParamAsync(transformation, dataSourceID,
                dataSourceConnectionJson, connectionCredentials);
        }
        catch (Exception)
        {
            Log.Error("Error when creating the xml parameter for the transformation.");
            throw;
        }

        var pentahoAuthHeader = Convert.ToBase64String(BuildAuthenticationDetails());

        // For a base URL B, the target is B/kettle/registerTrans/?xml=Y, and the body is the whole
        // generated document sent as UTF-8 text/xml.
        var request = new HttpRequestMessage
        {
            RequestUri = new Uri(serverUri + "/kettle" + "/registerTrans/" + "?xml=Y"),
            Method = HttpMethod.Post,
            Content = new StringContent(xmlDoc.OuterXml, Encoding.UTF8, "text/xml")
        };

        request.Headers.Add("Authorization", "Basic " + pentahoAuthHeader);
        request.Headers.Add("Accept", "text/xml; charset=UTF-8");

        HttpResponseMessage? response;
        try
        {
            using var httpClient = new HttpClient();
            response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        }
        catch (WebException wex)
        {
            Log.Error(wex, "Carte service is not reachable: ");
            throw new RenlarelException("Carte service is not reachable.");
        }

        // Any non-success status stops registration, and the status code and reason phrase go into
        // the exception message.
        if (!response.IsSuccessStatusCode)
            throw new RenlarelException("Transformation not registered: " + response?.StatusCode + " " +
                                   response?.ReasonPhrase);

        var responseStream = await response.Content.ReadAsStreamAsync();
        string? xml = "";

        await using (responseStream)
        {
            using (var responseStreamReader = new StreamReader(responseStream))
            {
                xml = await responseStreamReader.ReadToEndAsync();

                responseStream.Close();
            }

            var xmlResult = new XmlDocument();
            // LoadXml throws if the reply body is not well-formed XML, and that exception reaches
            // RunEtlTransformation.
            xmlResult.LoadXml(xml);

            // The ID is the text of the first id element anywhere in the reply; a reply without
            // one yields an empty string, not an error.
            var nodes = xmlResult.GetElementsByTagName("id");

            string? transformationId;
            if (nodes.Count != 0)
            {
                var node = nodes[0];
                transformationId = node.InnerText;
            }
            else
                transformationId = "";

            return transformationId;
        }
    }

    /// <summary>
    ///     Starts a pentaho transformation.
    /// </summary>
    /// <param name="transformationId">Transformation to start</param>
    /// <returns></returns>
    private async Task StartPentahoTransformationAsync(string transformationId)
    {
        var serverUri = _coreSettings.CarteServiceURL;

        var credentials = Convert.ToBase64String(BuildAuthenticationDetails());

        var request = new HttpRequestMessage
        {
            RequestUri = new Uri(serverUri + "/kettle" + "/startTrans/" + "?xml=Y" + "&id=" + transformationId),
            Method = HttpMethod.Post
        };

        request.Headers.Add("Authorization", "Basic " + credentials);
        request.Headers.Add("Accept", "text/xml; charset=UTF-8");

        HttpResponseMessage response;
        try
        {
            using var httpClient = new HttpClient();
            // The response body is never read here; only the status code is checked.
            response = await httpClient.SendAsync(request);
        }
        catch (WebException wex)
        {
            Log.Error(wex, "Carte service is not reachable: ");
            throw new RenlarelException("Carte service is not reachable.");
        }

        if (!response.IsSuccessStatusCode)
            throw new RenlarelException("Error when trying to start job: " + response.StatusCode +
                                   response.ReasonPhrase);

        JObject? transformationResult;
        string? status;
        // Each pass requests the status again at once, with no delay; for example "Running" loops
        // again, while "Finished", "Stopped" or an empty status (no status_desc element) ends the
        // loop.
        do
        {
            transformationResult = await GetPentahoTransformationStatusAsync(transformationId);
            status = (string)transformationResult["transStatus"]!;
        } while (status is "Running" or "Waiting" or "Initializing" or "Preparing executing" or "Halting" or "Paused");

        // Only "Finished" counts as success; any other final status, including an empty one,
        // throws with the decoded log text as the message.
        var log = (string)transformationResult["logText"]!;
        if (status != "Finished")
            throw new RenlarelException(log);
    }

    /// <summary>
    /// Fetches the current state of one transformation and returns it as a JObject with transStatus
    /// (text of status_desc) and logText (the decompressed logging_string). Either value is an
    /// empty string when its element is missing.
    /// </summary>
    private async Task<JObject> GetPentahoTransformationStatusAsync(string transformationId)
    {
        var serverUri = _coreSettings.CarteServiceURL;

        var authHeader = Convert.ToBase64String(BuildAuthenticationDetails());

        var request = new HttpRequestMessage
        {
            RequestUri =
                new Uri(serverUri + "/kettle" + "/transStatus/" + "?id=" + transformationId + "&xml=Y"),
            Method = HttpMethod.Get
        };

        request.Headers.Add("Authorization", "Basic " + authHeader);
        request.Headers.Add("Accept", "text/xml; charset=UTF-8");

        HttpResponseMessage? response;
        try
        {
            using var httpClient = new HttpClient();
            response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        }
        catch (WebException wex)
        {
            Log.Error("Error when trying to retrieve the transformation status: " + wex.Message);
            throw new RenlarelException("Unable to reach carte service.");
        }

        if (!response.IsSuccessStatusCode)
            throw new RenlarelException("Transformation not registered: " + response?.StatusCode + " " +
                                   response?.ReasonPhrase);

        var responseStream = await response.Content.ReadAsStreamAsync();
        var xml = "";

        await using (responseStream)
        {
            using (var responseStreamReader = new StreamReader(responseStream))
            {
                xml = await responseStreamReader.ReadToEndAsync();
                responseStream.Close();
            }

            var xmlResult = new XmlDocument();
            xmlResult.LoadXml(xml);

            var log = "";
            var status = "";

            // Extracts the log.
            var nodesLog = xmlResult.GetElementsByTagName("logging_string");
            // Only the first logging_string element is used; without one, logText stays empty.
            if (nodesLog.Count > 0)
            {
                var node = nodesLog[0];
                var logEncoded = node.InnerText;
                // Removes any literal CDATA markers left in the text, so that only the Base64
                // payload reaches the decoder.
                logEncoded = logEncoded.Replace("<![CDATA[", "").Replace("]]>", "");
                log = DecodeBase64EncodedZip(logEncoded);
            }

            // Extract status
            var nodesStatus = xmlResult.GetElementsByTagName("status_desc");
            // As with the log, only the first status_desc element is read.
            if (nodesStatus.Count > 0)
            {
                var node = nodesStatus[0];
                status = node.InnerText;
            }

            return new JObject(
                new JProperty("transStatus", status),
                new JProperty("logText", log));
        }
    }

    /// <summary>
    ///     Decode pentaho log from base64 encoded zip to string.
    /// </summary>
    /// <param name="encodedString"></param>
    /// <returns></returns>
    private string DecodeBase64EncodedZip(string encodedString)
    {
        // Base64 parsing runs outside the try, so malformed Base64 surfaces as FormatException and
        // not as RenlarelException; only gzip and text decoding failures are wrapped.
        var bytes = Convert.FromBase64String(encodedString);

        try
        {
            using var ms = new MemoryStream(bytes);
            using var gzip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress);
            var bytesCopy = new MemoryStream();
            gzip.CopyTo(bytesCopy);
            // The decompressed bytes are read as UTF-8, and leading and trailing whitespace is
            // trimmed.
            var str = Encoding.UTF8.GetString(bytesCopy.ToArray()).Trim();
            return str;
        }
        catch (Exception e)
        {
            Log.Error("Error when decoding Pentaho log: " + e.Message);
            throw new RenlarelException("Unable to decode log.");
        }
    }
}
