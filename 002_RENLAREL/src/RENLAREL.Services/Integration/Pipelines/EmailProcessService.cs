/*
 * Runs the email step of a pipeline: it checks the email server setup, turns each configured
 * attachment into file bytes, uploads them, then stores an email record and hands it to the
 * scheduler. StartStep drives the flow. ValidateEmailServer gates it, and ProcessEmailAttachments
 * lazily yields uploaded file IDs. That method picks a builder per attachment type: a SQL query
 * result exported as XLSX, XLS or CSV, a file read from disk, or the current execution log as
 * text. Step state such as _stepDetails, _step, _connectionCredentials and _executionID comes from
 * the base class. It is read only after base.StartStep has run.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.AspNetCore.Http;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Emails;
using RENLAREL.Models.Excel;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails.EmailStepDetails;
using RENLAREL.Services.Excel;
using RENLAREL.Services.Schedulers.EmailScheduler;
using Telerik.Windows.Documents.Spreadsheet.FormatProviders.OpenXml.Xlsx;
using Telerik.Windows.Documents.Spreadsheet.FormatProviders.Xls;

namespace RENLAREL.Services.Integration.Pipelines
{
    /// <summary>
    /// Describes a column by name, type name and a size. SizeOfType is nullable, so a column may
    /// carry no size at all.
    /// </summary>
    public class ColumnInfo
    {
        public string Name { get; init; }
        public string Type { get; init; }
        public int? SizeOfType { get; init; }
    }

    public class EmailProcessService : PipelineStepServiceBase<EmailStepDetails>
    {
        private readonly IClusterConnector _clusterConnector;
        private readonly IPipelineLogService _pipelineLogService;
        private readonly IFileValidatorService _fileValidatorService;
        private readonly IFileService _fileService;
        private readonly Emails.IEmailService _emailService;
        private readonly IEmailScheduler _emailScheduler;
        private readonly Emails.IEmailSenderService _emailSenderService;
        private readonly IExcelService _excelService;
        private readonly IFileSystem _fileSystem;

        /// <summary>
        /// pipelineStepLogService and userPreferenceService go only to the base class.
        /// pipelineLogService is both passed to the base and kept here for reading the execution
        /// log.
        /// </summary>
        public EmailProcessService(
            IFileService fileService,
            IFileValidatorService fileValidatorService,
            IClusterConnector clusterConnector,
            IPipelineLogService pipelineLogService,
            Emails.IEmailService emailService,
            IEmailScheduler emailScheduler,
            Emails.IEmailSenderService emailSenderService,
            IUserPreferenceService userPreferenceService,
            IPipelineStepLogService pipelineStepLogService,
            IExcelService excelService,
            IFileSystem fileSystem
        ) : base(
            pipelineLogService,
            pipelineStepLogService,
            userPreferenceService
        )
        {
            _fileService = fileService;
            _fileSystem = fileSystem;
            _fileValidatorService = fileValidatorService;
            _clusterConnector = clusterConnector;
            _pipelineLogService = pipelineLogService;
            _emailService = emailService;
            _emailScheduler = emailScheduler;
            _emailSenderService = emailSenderService;
            _excelService = excelService;
        }

        public override async Task<PipelineExecutionResult> StartStep(
            PipelineStep step,
            ConnectionCredentials connectionCredentials,
            string executionID,
            CancellationTokenSource cancellationTokenSource
        )
        {
            // The base call runs first; everything below reads step fields only after it returns.
            var result = await base.StartStep(step, connectionCredentials, executionID, cancellationTokenSource);

            // Validate Email Server configuration (config and connection)
            if (!await ValidateEmailServer())
            {
                // A bad configuration or a failed SMTP test ends the step here, before any query
                // runs or any file is uploaded.
                result.ExecutionStatus = "Error";
                return result;
            }

            // Enumerating the async sequence fully runs every attachment builder and upload in
            // list order. Failed or skipped attachments yield nothing, so this array can be
            // shorter than the configured list, or empty.
            string[] attachmentFileIDs = await ProcessEmailAttachments(_stepDetails.Attachments).ToArrayAsync();
            // Cancellation is checked once all uploads are done and before the email record is
            // created. Files already uploaded stay uploaded.
            await ThrowIfCancellationRequested();

            var email = new Email
            {
                EmailRecipientsArray = _stepDetails.To,
                EmailSubject = _stepDetails.Subject,
                EmailText = _stepDetails.Text,
                EmailAttachmentsArray = attachmentFileIDs,
                SourceType = EmailSources.Pipeline,
                SourceID = _step.PipelineID
            };
            // The ID returned for the stored record is written back onto the same object, so the
            // scheduler receives an email that carries its ID.
            string emailID = await _emailService.CreateEmail(_connectionCredentials, email);
            email.EmailID = emailID;

            _emailScheduler.SendEmail(_connectionCredentials, email);

            // Success is set right after the hand-off to the scheduler. The delivery outcome is
            // not checked in this method.
            result.ExecutionStatus = "Success";

            return result;
        }

        private async Task<bool> ValidateEmailServer()
        {
            // Validate Email server configuration
            string config = _emailSenderService.ValidateConfig();

            // ValidateConfig signals a valid setup with a null or empty string; any other text is
            // the problem description that gets logged.
            if (!string.IsNullOrEmpty(config))
            {
                await PostPipelineStepLog(
                    $"Current email server config is invalid:\n\n{config}",
                    PipelineStepLogLevel.ERROR
                );
                return false;
            }

            // Check the SMTP connection
            string smtpError = await _emailSenderService.TestConnection();

            // The SMTP test is reached only when the config check passed. As with the config
            // check, a non-empty string means failure.
            if (!string.IsNullOrEmpty(smtpError))
            {
                await PostPipelineStepLog(
                    $"Couldn't connect to the SMTP server under current email configuration:\n{smtpError}",
                    PipelineStepLogLevel.ERROR
                );
                return false;
            }

            return true;
        }

        private async IAsyncEnumerable<string> ProcessEmailAttachments(List<IEmailStepAttachment> attachments)
        {
            // A null or empty list yields no IDs, because the null-conditional makes the
            // comparison false.
            if (attachments?.Count > 0)
            {
                await ThrowIfCancellationRequested();

                foreach (IEmailStepAttachment attachment in attachments)
                {
                    FileAttachment file = null;

                    try
                    {
                        // Dispatch is on the AttachmentType string, and the object is then cast
                        // with as. An unknown type string gives null and is skipped without a log
                        // entry. A cast that does not match passes null to the builder, which then
                        // throws into the catch below.
                        file = attachment.AttachmentType switch
                        {
                            "SqlScript" => await ProcessSqlScriptAttachment(attachment as SqlScriptAttachment),
                            "RENLARELFile" => await ProcessRENLARELFileAttachment(attachment as RENLARELFileAttachment),
                            "CurrentPipelineLog" => await ProcessCurrentPipelineLogAttachment(
                                attachment as CurrentPipelineLogAttachment
                            ),
                            _ => null,
                        };
                    }
                    catch (Exception ex)
                    {
                        // A builder that throws only produces a warning. The loop moves on to the
                        // next attachment, so one bad attachment does not fail the step.
                        await PostPipelineStepLog(
                            $"Couldn't add {attachment.GetType().Name} ({attachment.Name}):\n{ex.GetFullMessage()}",
                            PipelineStepLogLevel.WARNING);
                        await ThrowIfCancellationRequested();
                    }

                    // After attachment processing
                    await ThrowIfCancellationRequested();

                    // Only the builder switch is inside the try. UploadAttachment runs outside it,
                    // so its exceptions propagate out of the enumeration to StartStep.
                    string attachmentFileID = null;

                    if (file != null)
                        attachmentFileID = await UploadAttachment(file, attachment);

                    // A null ID means the builder returned null or the size check refused the
                    // file. Each of those cases either already logged its own warning or, for
                    // unknown types, stays silent.
                    if (!string.IsNullOrEmpty(attachmentFileID))
                    {
                        await PostPipelineStepLog($"Added {attachment.GetType().Name} ({attachment.Name})", PipelineStepLogLevel.INFO);

                        yield return attachmentFileID;
                    }
                }
            }
        }

        private async Task<FileAttachment> ProcessCurrentPipelineLogAttachment(CurrentPipelineLogAttachment attachment)
        {
            // The log text is fetched for the current execution ID, so it holds whatever has been
            // logged for this run up to this point.
            string fileContent = await _pipelineLogService.GetPipelineExecutionLogMessage(
                _connectionCredentials,
                _executionID,
                _step.PipelineID
            );
            // The "u" format is universal sortable time (yyyy-MM-dd HH:mm:ssZ), which puts a space
            // and colons into the name. With Name "RunLog" and PipelineID 7 the result is
            // "RunLog_7_" followed by that timestamp and ".txt".
            string timestamp = $"{DateTime.UtcNow:u}";
            string fileNameWithoutExtension = $"{attachment.Name}_{_step.PipelineID}_{timestamp}";
            string fileName = fileNameWithoutExtension + ".txt";
            byte[] fileBody = Encoding.UTF8.GetBytes(fileContent);

            return new FileAttachment
            {
                FileName = fileName,
                FileNameWithoutExtension = fileNameWithoutExtension,
                FileBody = fileBody,
            };
        }

        private async Task<FileAttachment> ProcessSqlScriptAttachment(SqlScriptAttachment attachment)
        {
            // Each row arrives as a dictionary from column name to value, which both the Excel and
            // the CSV builders consume.
            IReadOnlyCollection<IDictionary<string, object>> sqlScriptResult =
                await _clusterConnector.ExecuteQueryAsync(
                        _connectionCredentials,
                        attachment.Script,
                        _cancellationTokenSource.Token
                    )
                    .ToData<IReadOnlyCollection<IDictionary<string, object>>>();

            // An empty result is a warning, not an error: the attachment is dropped and the email
            // still goes out. This check also guarantees the CSV builder gets at least one row for
            // its header.
            if (sqlScriptResult.Count <= 0)
            {
                await PostPipelineStepLog(
                    $"Couldn't add {attachment.GetType().Name} ({attachment.Name}) - script does not return any data.",
                    PipelineStepLogLevel.WARNING);
                return null;
            }

            // An export type not listed here yields null, and the attachment is silently skipped.
            return attachment.ExportType switch
            {
                SqlScriptEmailAttachmentExportType.XLSX => ProcessXlsxSqlScriptAttachment(attachment, sqlScriptResult),
                SqlScriptEmailAttachmentExportType.XLS => ProcessXlsSqlScriptAttachment(attachment, sqlScriptResult),
                SqlScriptEmailAttachmentExportType.CSV => await ProcessCsvSqlScriptAttachment(
                    attachment,
                    sqlScriptResult
                ),
                _ => null,
            };
        }

        private FileAttachment ProcessXlsxSqlScriptAttachment(
            SqlScriptAttachment attachment,
            IReadOnlyCollection<IDictionary<string, object>> sqlScriptResult)
        {
            var formatProvider = new XlsxFormatProvider();
            // Only the format provider and the extension differ from the XLS builder. Date cells
            // use the "d.m.yyyy" pattern passed in the model.
            byte[] fileContent = _excelService.CreateExcelFile(new CreateExcelFileModel
            {
                Data = sqlScriptResult,
                FormatProvider = formatProvider,
                DateTimeCellFormat = "d.m.yyyy"
            });

            // A null FileName becomes an empty base name, giving a file called just ".xlsx".
            string fileNameWithoutExtension = attachment.FileName ?? "";
            string fileName = fileNameWithoutExtension + ".xlsx";

            return new FileAttachment
            {
                FileName = fileName,
                FileNameWithoutExtension = fileNameWithoutExtension,
                FileBody = fileContent,
            };
        }

        private FileAttachment ProcessXlsSqlScriptAttachment(
            SqlScriptAttachment attachment,
            IReadOnlyCollection<IDictionary<string, object>> sqlScriptResult)
        {
            var formatProvider = new XlsFormatProvider();
            byte[] fileContent = _excelService.CreateExcelFile(new CreateExcelFileModel
            {
                Data = sqlScriptResult,
                FormatProvider = formatProvider,
                DateTimeCellFormat = "d.m.yyyy"
            });

            // Same null handling as the XLSX builder, so a missing FileName gives ".xls".
            string fileNameWithoutExtension = attachment.FileName ?? "";
            string fileName = fileNameWithoutExtension + ".xls";

            return new FileAttachment
            {
                FileName = fileName,
                FileNameWithoutExtension = fileNameWithoutExtension,
                FileBody = fileContent,
            };
        }

        private static async Task<FileAttachment> ProcessCsvSqlScriptAttachment(
            SqlScriptAttachment attachment,
            IReadOnlyCollection<IDictionary<string, object>> sqlScriptResult
        )
        {
            using var memoryStream = new MemoryStream();
            await using var writer = new StreamWriter(memoryStream);
            using var reader = new StreamReader(memoryStream);
            // InvariantCulture fixes number and date text, so decimals use '.' whatever the server
            // locale is.
            await using var csv = new CsvWriter(writer, CultureInfo.InvariantCulture, leaveOpen: false);

            // Write header
            var header = sqlScriptResult.FirstOrDefault()?.Keys;

            foreach (string data in header)
                csv.WriteField(data);
            await csv.NextRecordAsync();

            // Write rows
            foreach (IDictionary<string, object> data in sqlScriptResult)
            {
                // Values are written in each row's own key enumeration order. This matches the
                // header only while every row lists its columns in the same order as the first.
                foreach (KeyValuePair<string, object> row in data)
                    csv.WriteField(row.Value);
                await csv.NextRecordAsync();
            }

            // The StreamWriter is flushed so that its buffered text reaches memoryStream before
            // the bytes are copied out.
            await writer.FlushAsync();
            memoryStream.Position = 0;
            string content = await reader.ReadToEndAsync();
            string fileNameWithoutExtension = attachment.FileName ?? "";
            string fileName = fileNameWithoutExtension + ".csv";
            // ToArray copies the whole buffer regardless of Position, so the earlier read does not
            // shorten the file body.
            byte[] fileContent = memoryStream.ToArray();

            return new FileAttachment
            {
                FileName = fileName,
                FileNameWithoutExtension = fileNameWithoutExtension,
                FileBody = fileContent
            };
        }

        private async Task<FileAttachment> ProcessRENLARELFileAttachment(RENLARELFileAttachment attachment)
        {
            // Attachment.FilePath is not absolute so we need to add the prefix part manually
            string fullFilePath = _emailService.GetFullRenlarelFileAttachmentPath(attachment.FilePath);

            // Validate if the file path is valid under current environment
            if (!_emailService.IsRenlarelFileAttachmentPrefixPathValid(fullFilePath))
            {
                await PostPipelineStepLog(
                    $"Couldn't add {attachment.GetType().Name} ({fullFilePath}) - file path does not exist or does not belong to the RENLAREL Service ProgramData path.",
                    PipelineStepLogLevel.WARNING);
                return null;
            }

            // The attachment keeps the file's own name and extension, unlike SQL exports, whose
            // extension is set by the export type.
            string fileName = Path.GetFileName(fullFilePath);
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fullFilePath);
            // The read goes through the IFileSystem abstraction, so the file system can be
            // replaced, for example in tests.
            byte[] fileContent = await _fileSystem.File.ReadAllBytesAsync(fullFilePath);

            return new FileAttachment
            {
                FileName = fileName,
                FileNameWithoutExtension = fileNameWithoutExtension,
                FileBody = fileContent
            };
        }

        private async Task<string> UploadAttachment(FileAttachment file, IEmailStepAttachment attachment)
        {
            using var stream = new MemoryStream(file.FileBody);
            // The base name is passed as the form field name and the full name as the file name.
            // The stream stays open until the awaited upload below completes, because it is
            // disposed only at method exit.
            var formFile = new FormFile(stream, 0, stream.Length, file.FileNameWithoutExtension, file.FileName);

            // Validate file size
            long emailIntegrationConfigFileSizeLimit = await _emailService.GetAttachmentFileSizeLimit(_connectionCredentials);
            // The configured limit is in megabytes and is converted to bytes. For example, 10
            // becomes 10 * 1024 * 1024 = 10,485,760, computed in long.
            long maxAllowedEmailFileSize = emailIntegrationConfigFileSizeLimit * 1024 * 1024;
            bool isFileValid = _fileValidatorService.ValidateFileSize(formFile, maxAllowedEmailFileSize);

            if (!isFileValid)
            {
                await PostPipelineStepLog(
                    $"Couldn't add {attachment.GetType().Name} ({attachment.Name}) - file exceeds the maximum allowed size ({emailIntegrationConfigFileSizeLimit} MB).",
                    PipelineStepLogLevel.WARNING);
                // An oversized file is dropped with a warning rather than failing the step.
                return null;
            }

            var uploadFileModel = new UploadFileModel()
            {
                File = formFile,
            };

            // Upload attachment as a file
            string attachmentFileID = (await _fileService.UploadFile(_connectionCredentials, uploadFileModel)).Output[
                SqlCommandOutputParams.OutputID
            ];

            // The ID is read from the upload's output dictionary under the OutputID key, and it is
            // what StartStep puts into the email's attachment list.
            return attachmentFileID;
        }
    }
}
