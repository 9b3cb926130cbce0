/*
 * Runs one ETL pipeline step as a job on a remote job service over HTTP, then follows it until the
 * step log shows it has stopped. StartStep stores the step context in base-class fields.
 * RunPentahoJobAsync registers the job, saves the returned id in the step log and starts it.
 * StartStep then polls the step log every ten seconds. After the start, a repeating ten-second
 * timer fetches the job status, copies status and decoded log text into the step log, and stops
 * itself once the job is no longer running. A finished job leads to an optional generic delete, a
 * bulk load of the produced files and an optional post-bulk-load procedure, while _syncLock lets
 * only one status synchronisation run at a time.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Models.Integration.StepDetails.FileImportStepDetails;
using RENLAREL.Services.Integration.BulkLoad;
using RENLAREL.Services.Integration.Companies;
using Microsoft.Extensions.Options;
using Serilog;
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Xml;
using ExceptionHandler = RENLAREL.Extensions.ExceptionExtensions;
using RENLAREL.Services.Integration.Pipeline;

namespace RENLAREL.Services.Integration.Pipelines
{
    /// <summary>
    /// Holds per-run state (job id, CONFIG parameter, timer) in instance fields, so one instance
    /// serves one step run at a time.
    /// </summary>
    public class EtlPentahoProcessService : EtlPipelineStepServiceBase, IProcessService
    {
        private readonly IProcessParamBuilder _processParamBuilder;
        private readonly IDataDeletionHandler _dataDeletionHandler;
        private readonly IFileFetcher _fileFetcher;
        private readonly IBulkExecutor _bulkExecutor;
        private readonly ETLOptions _etlOptions;
        /// <summary>
        /// Text of the CONFIG parameter from the registration request, captured only after a
        /// successful registration; the deletion handler and the file fetcher both read it later.
        /// </summary>
        private string _jsonParameter;
        /// <summary>
        /// Created anew by each StartTimer call and disposed by StopTimer.
        /// </summary>
        private System.Timers.Timer _timer;
        /// <summary>
        /// Kept so the same delegate instance is the one attached to the timer's Elapsed event.
        /// </summary>
        private System.Timers.ElapsedEventHandler _handler;
        /// <summary>
        /// Id returned by the registration call; used for the start and status requests.
        /// </summary>
        private string _pentahoJobId;
        /// <summary>
        /// Initial and maximum count 1, so it works as an async mutex between the first status sync
        /// and the timer ticks.
        /// </summary>
        private readonly SemaphoreSlim _syncLock = new SemaphoreSlim(1, 1);
        #region CTOR 
        public EtlPentahoProcessService(IOptionsSnapshot<ETLOptions> etlOptions, IClusterConnector clusterConnector,
                                          IProcessParamBuilder processParamBuilder, IDataDeletionHandler dataDeletionHandler,
                                          IFileFetcher fileFetcher, IBulkExecutor bulkExecutor, IPipelineLogService pipelineLogService,
                                          IPipelineStepLogService pipelineStepLogService, ICompanyService companyService,
                                          IUserPreferenceService userPreferenceService)
                                          : base(clusterConnector, companyService, pipelineLogService, pipelineStepLogService, userPreferenceService)
        {
            // Options are read once here, so the values stay fixed for this instance's lifetime.
            _etlOptions = etlOptions.Value;
            // The base class's connector and step log service fields are set here as well as
            // through the base constructor.
            _clusterConnector = clusterConnector;
            _processParamBuilder = processParamBuilder;
            _dataDeletionHandler = dataDeletionHandler;
            _fileFetcher = fileFetcher;
            _bulkExecutor = bulkExecutor;
            _pipelineStepLogService = pipelineStepLogService;
        }
        #endregion
        /// <summary>
        /// Returns only after the polled step log reports that the step is no longer running, with
        /// that log's status code as the result.
        /// </summary>
        public async Task<PipelineExecutionResult> StartStep(PipelineStep step, ConnectionCredentials connectionCredentials, string executionID, CancellationTokenSource cancellationToken)
        {

            _executionID = executionID;
            _cancellationTokenSource = cancellationToken;
            _connectionCredentials = connectionCredentials;
            _step = step;
            // The as-cast yields null for details of any other type, so a wrong type fails the
            // same way as missing details.
            EtlPentahoStepDetails etlStepDetails = step.StepDetails as EtlPentahoStepDetails;
            if (etlStepDetails == null)
            {
                Log.Error("ETL step details of step " + step.StepName + " are empty.");
                throw new ApplicationException("ETL step details of step " + step.StepName + " are empty.");
            }
            await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);
            _executionID = executionID;
            // These flags decide what happens after the job finishes: the generic delete before
            // the bulk load, and the procedure after it.
            _genericDeleteEnabled = etlStepDetails.GenericDeleteEnabled;
            _postBulkloadOperationEnabled = etlStepDetails.PostBulkloadEnabled;
            await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);
            // This also awaits the first status synchronisation, so a job that finishes at once
            // may already have been bulk-loaded when this returns.
            await RunPentahoJobAsync(step, executionID);

            PipelineStepLog pipelineStepLog = await _pipelineStepLogService.GetPipelineStepLog(connectionCredentials, executionID, step.PipelineID, step.StepID);
            // The timer handler and the bulk load path keep the step log up to date, and this loop
            // only reads it back.
            while (pipelineStepLog.IsRunning)
            {
                // Delay observes the cancellation token, so cancelling the run throws here and
                // ends the wait instead of polling on.
                await Task.Delay(10000, _cancellationTokenSource.Token);
                pipelineStepLog = await this._pipelineStepLogService.GetPipelineStepLog(connectionCredentials, executionID, step.PipelineID, step.StepID);
            }

            return new PipelineExecutionResult() { ExecutionStatus = pipelineStepLog.StatusCODE };
        }

        /// <summary>
        /// Registration errors are wrapped in an ApplicationException with the original as inner
        /// exception; errors from the start call pass through unchanged.
        /// </summary>
        private async Task RunPentahoJobAsync(PipelineStep step, string executionID)
        {
            try
            {
                await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);
                _pentahoJobId = await RegisterPentahoJobAsync();
            }
            catch (Exception ex)
            {
                const string Message = "Error when registering the Pentaho job: ";
                Log.Error(Message, ex);
                throw new ApplicationException(Message, ex);
            }
            // Store Pentaho job id in pipeline step log.
            await _pipelineStepLogService.UpdatePipelineStepLogHandleID(_connectionCredentials, executionID, step.PipelineID, step.StepID, _pentahoJobId);
            // Only runs after the id has been written to the step log, so the log holds the handle
            // before the job starts.
            await StartPentahoJobAsync(_pentahoJobId);
        }

        /// <summary>
        /// Returns the user:password bytes in ISO-8859-1; callers Base64-encode them for an HTTP
        /// Basic Authorization header.
        /// </summary>
        private byte[] BuildAuthenticationDetails()
        {
            var encoding = Encoding.GetEncoding("ISO-8859-1");
            var authenticationDetails = encoding.GetBytes("<CARTE_USERNAME>:<CARTE_PASSWORD>");
            return authenticationDetails;
        }

        /// <summary>
        /// Posts the XML built by the parameter builder to the registerJob endpoint and returns the
        /// job id from the XML reply.
        /// </summary>
        private async Task<string> RegisterPentahoJobAsync()
        {
            XmlDocument pentahoXMLParameters = await _processParamBuilder.CreateXMLRequestParamAsync(_step, _connectionCredentials);

            var carteServiceURL = _etlOptions.CarteServiceURL;
            var authenticationDetails = Convert.ToBase64String(BuildAuthenticationDetails());
            var request = new HttpRequestMessage
            {
                RequestUri = new Uri($"{carteServiceURL}/kettle/registerJob/?xml=Y"),
                Method = HttpMethod.Post,
                Content = new StringContent(pentahoXMLParameters.OuterXml, Encoding.UTF8, "text/xml"),
            };
            // The same Basic header and XML Accept header are built for every request in this
            // class.
            request.Headers.Add("Authorization", $"Basic {authenticationDetails}");
            request.Headers.Add("Accept", "text/xml; charset=UTF-8");
            HttpResponseMessage response;
            try
            {
                using var httpClient = new HttpClient();
                response = await httpClient.SendAsync(request);
            }
            catch (System.Net.WebException ex)
            {
                Log.Error(ex, "Carte service is not reachable: ");
                throw new ApplicationException("Carte service is not reachable.");
            }

            // Any non-success status skips this block and ends in the exception at the bottom.
            if (response.IsSuccessStatusCode)
            {
                using var stream = await response.Content.ReadAsStreamAsync();
                using var readStream = new StreamReader(stream);
                var xmlResponse = string.Empty;
                xmlResponse = await readStream.ReadToEndAsync();
                stream.Close();
                // This scans the request XML, not the response. A parameter element whose first
                // child text is CONFIG supplies its last child's text as _jsonParameter, and only
                // the first such match is kept.
                var parametersNode = pentahoXMLParameters.GetElementsByTagName("parameter");
                foreach (var parameterNode in parametersNode)
                {
                    var xmlParameterNode = (XmlElement)parameterNode;
                    if (xmlParameterNode.FirstChild.InnerText == "CONFIG")
                    {
                        _jsonParameter = xmlParameterNode.LastChild.InnerText;
                        break;
                    }
                }
                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xmlResponse);
                // Only the first id element counts. With none present, the method returns an empty
                // string, and that empty id is still stored and used for the start call.
                var nodeId = xmlDoc.GetElementsByTagName("id");
                if (nodeId.Count != 0)
                {
                    XmlNode node = nodeId[0];
                    var id = node.InnerText;
                    return id;
                }
                await this.ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);
                return string.Empty;
            }

            // The null-conditional operators only guard the message; by this point response has
            // been assigned by SendAsync.
            throw new ApplicationException("Job not registered: " + response?.StatusCode.ToString() + " " + response?.ReasonPhrase);
        }

        /// <summary>
        /// Posts to the startJob endpoint with the id, and on success runs the first status sync
        /// itself before handing later syncs to the timer.
        /// </summary>
        private async Task StartPentahoJobAsync(string jobId)
        {
            var carteServiceURL = _etlOptions.CarteServiceURL;
            var authenticationDetails = Convert.ToBase64String(BuildAuthenticationDetails());
            var request = new HttpRequestMessage
            {
                RequestUri = new Uri($"{carteServiceURL}/kettle/startJob/?xml=Y&id={jobId}"),
                Method = HttpMethod.Post,
            };
            request.Headers.Add("Authorization", $"Basic {authenticationDetails}");
            request.Headers.Add("Accept", "text/xml; charset=UTF-8");
            HttpResponseMessage response;
            try
            {
                using var httpClient = new HttpClient();
                response = await httpClient.SendAsync(request);

            }
            catch (System.Net.WebException ex)
            {
                Log.Error(ex, "Carte service is not reachable: ");
                throw new ApplicationException("Carte service is not reachable.");
            }

            if (response.IsSuccessStatusCode)
            {
                // The lock is taken before the timer starts. A tick that fires while the first
                // sync is still running finds the lock busy and skips itself.
                await _syncLock.WaitAsync();
                StartTimer();
                try
                {
                    // Awaited under the lock, so errors from the first sync (including a failed
                    // bulk load) reach the caller.
                    await SynchronizePentahoJobStatusAsync();
                }
                catch
                {
                    // Stops the polling before rethrowing, so no tick keeps querying a job whose
                    // first sync failed.
                    StopTimer();
                    throw;
                }
                finally
                {
                    // Released on both paths so later timer ticks can acquire it.
                    _syncLock.Release();
                }
            }
            else
            {
                throw new ApplicationException("Error when trying to start job: " + response.StatusCode.ToString() + response.ReasonPhrase);
            }

            await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);
        }

        /// <summary>
        /// Called by StartPentahoJobAsync and by every timer tick, always with _syncLock held by
        /// the caller.
        /// </summary>
        private async Task SynchronizePentahoJobStatusAsync()
        {
            var jobResponse = await GetPentahoJobStatusAsync(_pentahoJobId);
            // jobStatus is null when the reply has no status_desc element; logText is empty when
            // it has no logging_string.
            var jobStatus = (string)jobResponse["jobStatus"];
            var logText = (string)jobResponse["logText"];
            LogPentahoStatus(_connectionCredentials, _step, jobStatus, logText);
            // The timer is stopped as soon as the status counts as not running, before any
            // finishing work, so later ticks do not start it again.
            if (!PipelineLogService.IsPipelineRunning(jobStatus))
            {
                StopTimer();
                await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);
            }
            // The comparison is exact and case-sensitive; only the status Finished starts the
            // delete and bulk load path.
            if (jobStatus.Equals("Finished"))
            {
                await _pipelineStepLogService.UpdatePipelineStepLogMessage(_connectionCredentials, _executionID, _step.PipelineID, _step.StepID, logText, true);
                if (_genericDeleteEnabled)
                {
                    // The deletion and the bulk load are passed as delegates to the base class
                    // helper, which decides how they are invoked.
                    await DeleteIntegrationData(async delegate { return await _dataDeletionHandler.DeleteIntegrationData(_jsonParameter, _connectionCredentials, _step, _executionID, _cancellationTokenSource.Token); },
                       delegate { return ExecuteBulkLoadAsync(); });
                }
                else
                {
                    await ExecuteBulkLoadAsync();
                }
            }
            else
            {
                // Any status other than Finished is written to the step log together with the log
                // text.
                await _pipelineStepLogService.UpdatePipelineStepLogStatusAndMessage(_connectionCredentials, _executionID, _step.PipelineID, _step.StepID, jobStatus, logText, true);
            }

            await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);
        }

        /// <summary>
        /// Interval 10000 ms with AutoReset true, so the handler runs every ten seconds until
        /// StopTimer is called.
        /// </summary>
        private void StartTimer()
        {
            _timer = new System.Timers.Timer();
            _timer.Interval = 10000;
            // An async lambda on an event handler cannot be awaited by the timer, so every
            // exception is caught inside it rather than left to escape.
            _handler = async (object sender, ElapsedEventArgs e) =>
            {
                // A zero timeout makes WaitAsync return false at once when a sync is already
                // running, and that tick is then skipped.
                if (!await _syncLock.WaitAsync(0))
                {
                    return;
                }
                try
                {
                    await this.SynchronizePentahoJobStatusAsync();
                }
                catch (Exception ex)
                {
                    // Any failure ends the polling.
                    StopTimer();
                    // An ObjectDisposedException is not written to the step log; every other error
                    // sets status from code 500 with the full exception message.
                    if (!(ex is System.ObjectDisposedException))
                    {
                        await _pipelineStepLogService.UpdatePipelineStepLogStatusAndMessage(_connectionCredentials, _executionID, _step.PipelineID, _step.StepID, ConvertReturnCodeToLogStatus(500), ExceptionHandler.GetFullMessage(ex), false);
                    }
                }
                finally
                {
                    // Only reached after the lock was acquired, because the early return at the
                    // top comes before the try block.
                    _syncLock.Release();
                }
            };
            _timer.Elapsed += _handler;
            _timer.AutoReset = true;
            _timer.Enabled = true;
        }

        /// <summary>
        /// The null-conditional calls make this a no-op when no timer has been created yet; calling
        /// it again on a disposed timer reaches the same methods.
        /// </summary>
        private void StopTimer()
        {
            _timer?.Stop();
            _timer?.Dispose();
        }

        /// <summary>
        /// GETs the jobStatus endpoint and returns a JObject with jobStatus (status_desc text or
        /// null) and logText (decoded log or empty).
        /// </summary>
        private async Task<JObject> GetPentahoJobStatusAsync(string jobId)
        {
            var carteServiceURL = this._etlOptions.CarteServiceURL;
            var authenticationDetails = System.Convert.ToBase64String(this.BuildAuthenticationDetails());
            var request = new HttpRequestMessage
            {
                RequestUri = new Uri($"{carteServiceURL}/kettle/jobStatus/?id={jobId}&xml=Y"),
                Method = HttpMethod.Get,
            };
            request.Headers.Add("Authorization", $"Basic {authenticationDetails}");
            request.Headers.Add("Accept", "text/xml; charset=UTF-8");
            HttpResponseMessage response;

            try
            {
                using var httpClient = new HttpClient();

                response = await httpClient.SendAsync(request);
            }
            catch (System.Net.WebException ex)
            {
                Log.Error("Error when trying to retrieve the job status: " + ex.Message);
                throw new ApplicationException("Unable to reach carte service.");
            }

            if (response.IsSuccessStatusCode)
            {
                using var stream = await response.Content.ReadAsStreamAsync();
                using var readStream = new StreamReader(stream);
                var xmlResponse = string.Empty;
                xmlResponse = await readStream.ReadToEndAsync();
                stream.Close();
                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xmlResponse);
                //log
                string log = "";
                // The log arrives as Base64 text of gzip data, sometimes still wrapped in CDATA
                // markers, which are stripped as plain text before decoding.
                var loggingElements = xmlDoc.GetElementsByTagName("logging_string");
                if (loggingElements.Count > 0)
                {
                    XmlNode loggingNode = loggingElements[0];
                    var encodedString = loggingNode.InnerText;
                    encodedString = encodedString.Replace("<![CDATA[", "").Replace("]]>", "");
                    log = DecodeBase64EncodedZip(encodedString);
                }
                //status
                string status = null;
                // Only the first status_desc element is read.
                var statusElements = xmlDoc.GetElementsByTagName("status_desc");
                if (statusElements.Count > 0)
                {
                    XmlNode statusNode = statusElements[0];
                    status = statusNode.InnerText;
                }
                return new JObject(new JProperty("jobStatus", status), new JProperty("logText", log));
            }

            // The message names registration even though this is the status call.
            throw new ApplicationException("Job not registered: " + response?.StatusCode + " " + response?.ReasonPhrase);
        }

        /// <summary>
        /// Conversion from Base64 happens outside the try, so malformed Base64 throws a
        /// FormatException unwrapped; only gzip or UTF-8 errors become "Unable to decode log.".
        /// </summary>
        private string DecodeBase64EncodedZip(string encodedString)
        {
            var encodedStringBytes = Convert.FromBase64String(encodedString);
            string desencriptedString;
            try
            {

                using (var memoryStream = new MemoryStream(encodedStringBytes))
                {
                    using (var stream = new GZipStream(memoryStream, CompressionMode.Decompress))
                    {
                        // Decompresses the whole log into memory, then decodes it as UTF-8 and
                        // trims surrounding whitespace.
                        var decompressedData = new MemoryStream();
                        stream.CopyTo(decompressedData);
                        desencriptedString = Encoding.UTF8.GetString(decompressedData.ToArray()).Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error when decoding pentaho log: " + ex.Message);
                throw new ApplicationException("Unable to decode log.");
            }
            return desencriptedString;
        }

        /// <summary>
        /// Bulk-loads the files listed in the CONFIG parameter, then either marks the step done or
        /// runs the post-bulk-load procedure, returning the resulting status.
        /// </summary>
        private async Task<string> ExecuteBulkLoadAsync()
        {
            await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);

            // Timestamps use InvariantCulture with the pattern yyyy/MM/dd HH:mm:ss, so the log
            // text has the same form on every server locale.
            var logMessage = $"\n ------------------- \n {System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)} Bulk load operations started ";
            await _pipelineStepLogService.UpdatePipelineStepLogMessage(_connectionCredentials, _executionID, _step.PipelineID, _step.StepID, logMessage, false);

            var connectionString = _clusterConnector.GetConnectionString(_connectionCredentials);
            try
            {
                await this.ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);

                var filePathList = _fileFetcher.GetFilePathList(_jsonParameter);

                // Load settings for the job's output files: pipe-separated fields, no header row,
                // no enclosure character, UTF-8 text.
                var steps = new FileImportStepDetails() { FieldSeparator = "|", FilesHaveHeaderRow = false, Enclosure = "", Encoding = "UTF-8" };
                await this.ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);
                await _bulkExecutor.ExecuteBulkLoadOfLocalFiles(_connectionCredentials, _step, _executionID, connectionString, 1000, filePathList, steps);
                await this.ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);
            }
            catch (Exception ex)
            {
                // Any load error, including a cancellation from the checks above, is wrapped as
                // "Bulk load finished with errors".
                Log.Error("Error in bulk load: ", ex);
                throw new ApplicationException("Bulk load finished with errors: ", ex);
            }

            var finishLogMessage = $"\n {System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)} Bulk load operations finished";
            // Without a post procedure, the load itself finishes the step: the status from code
            // 200 is written with the finish message and returned.
            if (!_postBulkloadOperationEnabled)
            {
                string status = ConvertReturnCodeToLogStatus(200);
                await _pipelineStepLogService.UpdatePipelineStepLogStatusAndMessage(_connectionCredentials, _executionID, _step.PipelineID, _step.StepID, status, finishLogMessage, false);
                return status;
            }

            await _pipelineStepLogService.UpdatePipelineStepLogMessage(_connectionCredentials, _executionID, _step.PipelineID, _step.StepID, finishLogMessage, false);

            // With a post procedure, the finish message is only appended, and the procedure's
            // result is the step's final status.
            var result = await ExecutePostBulkLoadProcedure();
            return result;
        }

        /// <summary>
        /// Testing is not supported for this step type; every call throws.
        /// </summary>
        public Task<int> TestStep(ConnectionCredentials connectionCredentials, PipelineStep step, CancellationTokenSource cancellationToken)
        {
            throw new NotSupportedException();
        }
    }
}
