/*
 * Runs a pipeline step as a Pentaho job on a Carte server over HTTP with Basic authentication.
 * StartStep calls the base StartStep and then registers the job XML built by the process parameter
 * builder. It starts the job with the id Carte returns and performs one status sync. A 10-second
 * timer keeps polling the status after that. Each poll replaces the shared _result and posts the
 * job log, while StartStep waits in its own 10-second loop until _result stops counting as
 * running. The instance keeps per-run state in fields, such as the job id, the timer and the
 * result, alongside base-class fields like _step and _stepDetails.
 */
using System.Net;
using System.Text;
using System.Timers;

using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using RENLAREL.Exceptions;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Services.Integration.Companies;
using System.IO.Compression;
using Serilog;
using System.Xml;

namespace RENLAREL.Services.Integration.Pipelines
{
    public class PentahoJobStepService : EtlPipelineStepServiceBase<PentahoJobStepDetails>
    {
        private readonly IProcessParamBuilder _processParamBuilder;
        private readonly CoreSettings _coreSettings;
        /// <summary>
        /// Holds the value of the request parameter named CONFIG, captured after a successful
        /// registration.
        /// </summary>
        private string _jsonParameter;
        /// <summary>
        /// Created anew by each StartTimer call and released by StopTimer.
        /// </summary>
        private System.Timers.Timer _timer;
        private ElapsedEventHandler _handler;
        /// <summary>
        /// The job id Carte assigned at registration. Status polling reads it, so it must be set
        /// before the timer starts.
        /// </summary>
        private string _pentahoJobId;
        /// <summary>
        /// The latest job status. Timer callbacks on thread-pool threads write it, and the
        /// StartStep loop reads it.
        /// </summary>
        private PipelineExecutionResult _result;


        public PentahoJobStepService(IOptionsSnapshot<CoreSettings> coreSettings, IProcessParamBuilder processParamBuilder, IPipelineLogService pipelineLogService, IPipelineStepLogService pipelineStepLogService, IClusterConnector clusterConnector,
            ICompanyService companyService,
            IUserPreferenceService userPreferenceService) : base(clusterConnector, companyService, pipelineLogService, pipelineStepLogService, userPreferenceService)
        {
            _coreSettings = coreSettings.Value;
            _processParamBuilder = processParamBuilder;
        }

        /// <summary>
        /// Method that starts a pipeline step
        /// </summary>
        /// <param name="step">step.StepDetails contains the info stored in the json details column of the pipeline step</param>
        /// <param name="connectionCredentials">The connection string of the database</param>
        /// <returns></returns>
        public override async Task<PipelineExecutionResult> StartStep(PipelineStep step, ConnectionCredentials connectionCredentials, string executionID, CancellationTokenSource cancellationTokenSource)
        {
            _result = await base.StartStep(step, connectionCredentials, executionID, cancellationTokenSource);
            // Forces a running status so the wait loop below runs at least once, before any real
            // status is known.
            _result.ExecutionStatus = "Running";
            // Returns once the job is started and synced once. Later polling is left to the timer.
            await RunPentahoJobProcess(step, _executionID);
            while (PipelineLogService.IsPipelineRunning(_result.ExecutionStatus))
            {
                // Cancelling the token makes Task.Delay throw, which ends the wait right away.
                await Task.Delay(10000, _cancellationTokenSource.Token);
                await ThrowIfCancellationRequested();
            }
            return _result;
        }

        private async Task RunPentahoJobProcess(PipelineStep step, string executionID)
        {
            // Precondition: the base StartStep must have produced step details, or the step fails
            // before any call to Carte.
            if (_stepDetails == null)
            {
                Log.Error($"PentahoJob step details of step {step.StepName} are empty.");
                throw new RenlarelException($"PentahoJob step details of step {step.StepName} are empty.");
            }
            await ThrowIfCancellationRequested();
            await RunPentahoJobAsync(step, executionID);
        }
        private async Task RunPentahoJobAsync(PipelineStep step, string executionID)
        {
            try
            {
                await ThrowIfCancellationRequested();
                _pentahoJobId = await RegisterPentahoJobAsync();
            }
            catch (Exception ex)
            {
                string msg = "Error when registering the Pentaho job: ";
                Log.Error(msg, ex);
                throw new RenlarelException(msg, ex);
            }
            // Stores the Carte job id on the step as its handle. The id is an empty string when
            // the registration reply had no id element.
            step.HandleID = _pentahoJobId;
            await StartPentahoJobAsync(_pentahoJobId);
        }

        //Pentaho Administration console authentication "User:Pass"
        private byte[] BuildAuthenticationDetails()
        {
            // Builds the user:password bytes for the Basic Authorization header, which each
            // request then Base64-encodes.
            byte[] credentials = Encoding.GetEncoding("ISO-8859-1").GetBytes("CARTE_USER:CARTE_PASSWORD");
            return credentials;
        }

        private async Task<string> RegisterPentahoJobAsync()
        {
            // The same XML document is both sent to Carte and later searched for the CONFIG
            // parameter.
            var xmlDoc = await _processParamBuilder.CreatePentahoJobXMLRequestParamAsync(_step, _connectionCredentials);
            var carteUrl = _coreSettings.CarteServiceURL;
            string authInfo = Convert.ToBase64String(BuildAuthenticationDetails());
            var httpRequestMessage = new HttpRequestMessage
            {
                RequestUri = new Uri($"{carteUrl}/kettle/registerJob/?xml=Y"),
                Method = HttpMethod.Post,
                Content = new StringContent(xmlDoc.OuterXml, Encoding.UTF8, "text/xml")
            };
            httpRequestMessage.Headers.Add("Authorization", "Basic " + authInfo);
            httpRequestMessage.Headers.Add("Accept", "text/xml; charset=UTF-8");
            HttpResponseMessage response;
            try
            {
                using var httpClient = new HttpClient();
                // ResponseHeadersRead makes the call return once headers arrive, and the body is
                // streamed afterwards.
                response = await httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead);
            }
            catch (WebException ex)
            {
                Log.Error(ex, "Carte service is not reachable: ");
                throw new RenlarelException("Carte service is not reachable.");
            }
            string stringResult;
            if (response.IsSuccessStatusCode)
            {
                //Parse the XML response to get the job ID
                using var responseStream = await response.Content.ReadAsStreamAsync();
                var result = "";
                if (responseStream != null)
                {
                    using var reader = new StreamReader(responseStream);
                    result = await reader.ReadToEndAsync();
                    responseStream.Close();
                }

                // Each parameter element is read as name in its first child and value in its last.
                // Only the first element named CONFIG is kept.
                var parameterList = xmlDoc.GetElementsByTagName("parameter");
                foreach (var parameter in parameterList)
                {
                    var parameterElement = (XmlElement)parameter;
                    if (parameterElement.FirstChild.InnerText == "CONFIG")
                    {
                        _jsonParameter = parameterElement.LastChild.InnerText;
                        break;
                    }
                }

                var xmlResponse = new XmlDocument();
                // An empty or non-XML body makes LoadXml throw an XmlException. RunPentahoJobAsync
                // wraps that error as a registration error.
                xmlResponse.LoadXml(result);

                //Parse the XML response to get the job ID
                var idNodes = xmlResponse.GetElementsByTagName("id");
                // Only the first id element counts. Without one, an empty id is returned and later
                // used in the start URL.
                if (idNodes.Count > 0)
                {
                    var idNode = idNodes[0];
                    var jobId = idNode.InnerText;
                    stringResult = jobId;
                }
                else
                {
                    await ThrowIfCancellationRequested();
                    stringResult = "";
                }
            }
            else
            {
                throw new RenlarelException($"Job not registered: {response?.StatusCode} {response?.ReasonPhrase}");
            }
            return stringResult;
        }
        private async Task StartPentahoJobAsync(string jobId)
        {

            var carteUrl = _coreSettings.CarteServiceURL;
            string authInfo = Convert.ToBase64String(BuildAuthenticationDetails());
            var httpRequestMessage = new HttpRequestMessage
            {
                RequestUri = new Uri($"{carteUrl}/kettle/startJob/?xml=Y&id={jobId}"),
                Method = HttpMethod.Post
            };
            httpRequestMessage.Headers.Add("Authorization", "Basic " + authInfo);
            httpRequestMessage.Headers.Add("Accept", "text/xml; charset=UTF-8");
            HttpResponseMessage response;
            try
            {
                using var httpClient = new HttpClient();
                response = await httpClient.SendAsync(httpRequestMessage);
            }
            catch (WebException ex)
            {
                Log.Error(ex, "Carte service is not reachable: ");
                throw new RenlarelException("Carte service is not reachable.");
            }

            if (response.IsSuccessStatusCode)
            {
                // Polling begins only after Carte accepts the start. The direct sync that follows
                // gets a first status without waiting out the first 10-second interval.
                StartTimer();
                try
                {
                    await SynchronizePentahoJobStatusAsync();
                }
                catch
                {
                    // Stops the timer before rethrowing, so no polling continues for a step that
                    // already failed.
                    StopTimer();
                    throw;
                }
            }
            else
            {
                throw new RenlarelException($"Error when trying to start job: {response.StatusCode + response.ReasonPhrase}");
            }
            await ThrowIfCancellationRequested();
        }

        private async Task SynchronizePentahoJobStatusAsync()
        {
            var jobStatusDetails = await GetPentahoJobStatusAsync(_pentahoJobId);
            var jobStatus = (string)jobStatusDetails["jobStatus"];
            var logs = (string)jobStatusDetails["logText"];
            // Replaces the whole result object, so any status a timer callback set before this
            // point is overwritten.
            _result = DetermineJobStatus(jobStatus, logs);
            // Once the status no longer counts as running, the timer stops. StartStep's loop then
            // ends on its next check.
            if (!PipelineLogService.IsPipelineRunning(_result.ExecutionStatus))
            {
                StopTimer();
            }
            // Posts the full decoded log text on every poll, not only the new lines.
            await PostPipelineStepLog(logs, jobStatus);
            await ThrowIfCancellationRequested();
        }
        private static PipelineExecutionResult DetermineJobStatus(string jobStatus, string logs)
        {
            // Error is checked before Warning. A status text containing both words, such as
            // "Warning and Error", becomes "Error".
            if (jobStatus.Contains("Error", StringComparison.OrdinalIgnoreCase))
            {
                return new PipelineExecutionResult("Error", logs);
            }
            if (jobStatus.Contains("Warning", StringComparison.OrdinalIgnoreCase))
            {
                return new PipelineExecutionResult("Warning", logs);
            }
            // Any other text passes through as is, so the running check decides whether waiting
            // continues.
            return new PipelineExecutionResult(jobStatus, logs);
        }

        private void StartTimer()
        {
            _timer = new System.Timers.Timer(10000);
            // The async handler runs on the timer's thread pool and catches its own exceptions. If
            // one sync takes longer than 10 seconds, the next may run at the same time.
            _handler = async (sender, e) =>
            {
                try
                {
                    await SynchronizePentahoJobStatusAsync();
                }
                catch (Exception ex)
                {
                    StopTimer();
                    // An ObjectDisposedException only stops the timer. Other errors are also
                    // logged against the step and mark the result as Error, so StartStep's loop
                    // can stop on it.
                    if (ex is not ObjectDisposedException)
                    {
                        await PostPipelineStepLog(ex.GetFullMessage(), PipelineStepLogLevel.ERROR);
                        _result.ExecutionStatus = "Error";
                    }
                }
            };
            _timer.Elapsed += _handler;
            _timer.AutoReset = true;
            _timer.Enabled = true;
        }

        private void StopTimer()
        {
            // The null checks allow this to run before StartTimer has created a timer.
            _timer?.Stop();
            _timer?.Dispose();
        }

        private async Task<JObject> GetPentahoJobStatusAsync(string jobId)
        {
            var carteUrl = _coreSettings.CarteServiceURL;
            string authInfo = Convert.ToBase64String(BuildAuthenticationDetails());
            HttpResponseMessage response;
            var httpRequestMessage = new HttpRequestMessage
            {
                RequestUri = new Uri($"{carteUrl}/kettle/jobStatus/?id={jobId}&xml=Y"),
                Method = HttpMethod.Get
            };
            httpRequestMessage.Headers.Add("Authorization", "Basic " + authInfo);
            httpRequestMessage.Headers.Add("Accept", "text/xml; charset=UTF-8");
            try
            {
                using var httpClient = new HttpClient();
                response = await httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead);
            }
            catch (WebException ex)
            {
                Log.Error($"Error when trying to retrieve the job status: {ex.Message}");
                throw new RenlarelException("Unable to reach carte service.");
            }

            if (response.IsSuccessStatusCode)
            {
                using var responseStream = await response.Content.ReadAsStreamAsync();

                var result = "";
                if (responseStream != null)
                {
                    using var reader = new StreamReader(responseStream);
                    result = await reader.ReadToEndAsync();
                    responseStream.Close();
                }

                var xmlResponse = new XmlDocument();
                xmlResponse.LoadXml(result);

                string logText = "";
                string jobStatus = null;

                // Parse the XML response to get the job log
                var logNodes = xmlResponse.GetElementsByTagName("logging_string");
                if (logNodes.Count > 0)
                {
                    var logNode = logNodes[0];
                    var encodedLog = logNode.InnerText;
                    encodedLog = encodedLog.Replace("<![CDATA[", "").Replace("]]>", "");
                    logText = DecodeBase64EncodedZip(encodedLog);
                }

                // Parse the XML response to get the job status
                var jobStatusNodes = xmlResponse.GetElementsByTagName("status_desc");
                if (jobStatusNodes.Count > 0)
                {
                    var jobStatusNode = jobStatusNodes[0];
                    jobStatus = jobStatusNode.InnerText;
                }

                // The key names "jobStatus" and "logText" must match what
                // SynchronizePentahoJobStatusAsync reads.
                return new JObject(
                    new JProperty("jobStatus", jobStatus),
                    new JProperty("logText", logText));
            }
            else
            {
                throw new RenlarelException($"Job not registered: {response?.StatusCode} {response?.ReasonPhrase}");
            }
        }

        private string DecodeBase64EncodedZip(string encodedString)
        {
            // This Base64 decode sits outside the try, so malformed input raises a FormatException
            // instead of a RenlarelException.
            byte[] data = Convert.FromBase64String(encodedString);
            string decoded;
            try
            {
                using (MemoryStream input = new MemoryStream(data))
                using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
                {
                    MemoryStream output = new MemoryStream();
                    gzip.CopyTo(output);
                    // The decompressed bytes are read as UTF-8 text and trimmed of surrounding
                    // whitespace.
                    decoded = Encoding.UTF8.GetString(output.ToArray()).Trim();
                }
            } catch(Exception ex)
            {
                Log.Error("Error when decoding pentaho log: " + ex.Message);
                throw new RenlarelException("Unable to decode log.");
            }

            return decoded;
        }
    }
}
