/*
 * Runs a pipeline step that sends an email: it checks the email server, builds attachments, stores
 * the email and hands it to the email scheduler. StartStep must be called first because it fills
 * the run-scoped fields that every helper reads. The server is validated before anything else, and
 * a failure ends the step without creating an email. Each attachment is produced as bytes, either
 * from an SQL query exported to XLSX, XLS or CSV, from a file on disk, or from the current
 * pipeline log. It is then size-checked and uploaded, and the IDs of uploaded files become the
 * email's attachment list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CsvHelper;
using Microsoft.AspNetCore.Http;
using RENLAREL.Connector.Cluster;
using RENLAREL.Models;
using RENLAREL.Models.Base;
using RENLAREL.Models.Emails;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails.EmailStepDetails;
using RENLAREL.Services.Emails;
using RENLAREL.Services.Integration.Pipelines;
using RENLAREL.Services.Schedulers.EmailScheduler;
using Telerik.Windows.Documents.Spreadsheet.FormatProviders;
using Telerik.Windows.Documents.Spreadsheet.FormatProviders.OpenXml.Xlsx;
using Telerik.Windows.Documents.Spreadsheet.FormatProviders.Xls;
using Telerik.Windows.Documents.Spreadsheet.Model;

namespace RENLAREL.Services.Integration.Pipeline
{
	public class EmailProcessService : PipelineStepServiceBase, IProcessService
	{
		private readonly IClusterConnector _clusterConnector;
		private readonly IPipelineLogService _pipelineLogService;
		private readonly IPipelineStepLogService _pipelineStepLogService;
		private readonly IFileValidatorService _fileValidatorService;
		private readonly IFileService _fileService;
		private readonly IEmailService _emailService;
		private readonly IEmailScheduler _emailScheduler;
		private readonly IEmailSenderService _emailSenderService;

		/// <summary>
		/// Run-scoped state set by StartStep and read by the helpers below, so calling a helper
		/// before StartStep finds these fields null.
		/// </summary>
		private string _executionID;
		private PipelineStep _step;
		private EmailStepDetails _stepDetails;
		private ConnectionCredentials _connectionCredentials;
		private CancellationTokenSource _cancellationTokenSource;

		public EmailProcessService(
			IFileService fileService, IFileValidatorService fileValidatorService,
			IClusterConnector clusterConnector, IPipelineLogService pipelineLogService,
			IEmailService emailService, IEmailScheduler emailScheduler, IEmailSenderService emailSenderService,
			IPipelineStepLogService pipelineStepLogService) : base(pipelineLogService)
		{
			_fileService = fileService;
			_fileValidatorService = fileValidatorService;
			_clusterConnector = clusterConnector;
			_pipelineLogService = pipelineLogService;
			_pipelineStepLogService = pipelineStepLogService;
			_emailService = emailService;
			_emailScheduler = emailScheduler;
			_emailSenderService = emailSenderService;
		}

		/// <summary>
		/// Returns "Finished (with errors)" only when the email server check fails. Attachments
		/// that fail are logged as warnings and skipped, and the step still reports "Finished".
		/// </summary>
		public async Task<PipelineExecutionResult> StartStep(PipelineStep step, ConnectionCredentials connectionCredentials, string executionID, CancellationTokenSource cancellationTokenSource)
		{
			_step = step;
			_stepDetails = (EmailStepDetails)step.StepDetails;
			_executionID = executionID;
			_cancellationTokenSource = cancellationTokenSource;
			_connectionCredentials = connectionCredentials;

			var result = new PipelineExecutionResult();

			if (!await ValidateEmailServer())
			{
				result.ExecutionStatus = "Finished (with errors)";
				return result;
			}

			// ToArrayAsync drives the lazy attachment sequence, so all attachment work and uploads
			// happen here, in list order.
			var attachmentFileIDs = await ProcessEmailAttachments(_stepDetails.Attachments).ToArrayAsync();
			await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);

			var email = new RENLAREL.Models.Emails.Email
			{
				EmailRecipientsArray = _stepDetails.To,
				EmailSubject = _stepDetails.Subject,
				EmailText = _stepDetails.Text,
				EmailAttachmentsArray = attachmentFileIDs ?? new string[] { },
				SourceType = EmailSources.Pipeline,
				SourceID = _step.PipelineID
			};

			// The stored email's ID is set on the object before scheduling, so the scheduler
			// receives an email that already exists in storage.
			var emailID = await _emailService.CreateEmail(_connectionCredentials, email);
			email.EmailID = emailID;

			_emailScheduler.SendEmail(_connectionCredentials, email);

			result.ExecutionStatus = "Finished";
			return result;
		}

		//####################################################################################################
		// EMAIL SERVER
		//####################################################################################################
		private async Task<bool> ValidateEmailServer()
		{
			// The config check runs before the connection test, and a non-empty string from either
			// call is treated as the error text.
			var invalidConfigMark = _emailSenderService.ValidateConfig();

			if (!string.IsNullOrEmpty(invalidConfigMark))
			{
				await UpdatePipelineLog($"\nError: Current email server config is invalid:\n\n{invalidConfigMark}");
				return false;
			}

			var connectionFailMark = await _emailSenderService.TestConnection();

			if (!string.IsNullOrEmpty(connectionFailMark))
			{
				await UpdatePipelineLog($"\nError: Couldn't connect to the SMTP server under current email configuration:\n{connectionFailMark}");

				return false;
			}

			return true;
		}

		//####################################################################################################
		// ATTACHMENTS
		//####################################################################################################
		private async IAsyncEnumerable<string> ProcessEmailAttachments(List<IEmailStepAttachment> attachments)
		{
			// A null or empty list yields nothing: for null the comparison is false, so no log
			// line is written and no cancellation check is made.
			if (attachments?.Count > 0)
			{
				await UpdatePipelineLog("\nProcessing attachments");

				await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);

				foreach (var attachment in attachments)
				{
					FileAttachment file = null;

					try
					{
						// Unknown attachment types fall to the discard arm, which keeps file null,
						// so they are skipped without a warning.
						file = attachment.AttachmentType switch
						{
							"SqlScript" => await ProcessSqlScriptAttachment(attachment as SqlScriptAttachment),
							"RENLARELFile" => await ProcessRENLARELFileAttachment(attachment as RENLARELFileAttachment),
							"CurrentPipelineLog" => await ProcessCurrentPipelineLogAttachment(attachment as CurrentPipelineLogAttachment),
							_ => file
						};
					}
					catch (Exception ex)
					{
						// A thrown error drops only this attachment and the loop continues with
						// the next one; a null result from a handler, which has already logged its
						// own warning, is skipped the same way.
						await UpdatePipelineLog($"\nWarning: Couldn't add {attachment.GetType().Name} ({attachment.Name}):\n{ex.Message}");
						await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);
					}

					await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);

					var result = default(string);

					if (file != null)
					{
						result = await UploadAttachment(file, attachment);
					}

					// An upload refused for size returns null, so it adds no ID.
					if (!string.IsNullOrEmpty(result))
						yield return result;
				}
			}
		}

		private async Task<FileAttachment> ProcessCurrentPipelineLogAttachment(CurrentPipelineLogAttachment attachment)
		{
			var logFile = await _pipelineLogService.GetExecutionPipelineLogMessage(_connectionCredentials, _executionID);

			// The "u" format is universal sortable time ending in Z, so the file name is
			// "{Name}_{PipelineID}_{timestamp}.txt" and contains a space and colons.
			var currentDate = $"{DateTime.UtcNow:u}";
			var fileNameWithoutExtension = $"{attachment.Name}_{_step.PipelineID}_{currentDate}";
			var fileName = fileNameWithoutExtension + ".txt";

			var tmp = Encoding.UTF8.GetBytes(logFile);

			return new FileAttachment
			{
				FileName = fileName,
				FileNameWithoutExtension = fileNameWithoutExtension,
				FileBody = tmp
			};
		}

		private async Task<FileAttachment> ProcessSqlScriptAttachment(SqlScriptAttachment attachment)
		{
			// The script runs against the cluster with the step's credentials, and the full result
			// is buffered as a list of column-name to value rows.
			var sqlScriptResult = await _clusterConnector.ExecuteQueryAsync(_connectionCredentials, attachment.Script).ToListAsync();
			// An empty result stops here, which keeps the exporters below from indexing row 0 of
			// an empty list.
			if (sqlScriptResult?.Count <= 0)
			{
				await UpdatePipelineLog($"\nWarning: Couldn't add {attachment.GetType().Name} ({attachment.Name}) - script does not return any data.");
				return null;
			}
			return attachment.ExportType switch
			{
				SqlScriptEmailAttachmentExportType.XLSX => ProcessXlsxSqlScriptAttachment(attachment, sqlScriptResult),
				SqlScriptEmailAttachmentExportType.XLS => ProcessXlsSqlScriptAttachment(attachment, sqlScriptResult),
				SqlScriptEmailAttachmentExportType.CSV => await ProcessCsvSqlScriptAttachment(attachment, sqlScriptResult),
				_ => null,
			};
		}

		private static FileAttachment ProcessXlsxSqlScriptAttachment(SqlScriptAttachment attachment, IReadOnlyList<IDictionary<string, dynamic>> sqlScriptResult)
		{
			var xlsxFormatProvider = new XlsxFormatProvider();
			var result = CreateExcelFile(sqlScriptResult, xlsxFormatProvider);

			// A null FileName gives a bare extension such as ".xlsx".
			var fileNameWithoutExtension = attachment.FileName ?? "";
			var fileName = fileNameWithoutExtension + ".xlsx";

			return new FileAttachment
			{
				FileName = fileName,
				FileNameWithoutExtension = fileNameWithoutExtension,
				FileBody = result
			};
		}

		private static FileAttachment ProcessXlsSqlScriptAttachment(SqlScriptAttachment attachment, IReadOnlyList<IDictionary<string, dynamic>> sqlScriptResult)
		{
			var xlsFormatProvider = new XlsFormatProvider();
			var result = CreateExcelFile(sqlScriptResult, xlsFormatProvider);

			var fileNameWithoutExtension = attachment.FileName ?? "";
			var fileName = fileNameWithoutExtension + ".xls";

			return new FileAttachment
			{
				FileName = fileName,
				FileNameWithoutExtension = fileNameWithoutExtension,
				FileBody = result
			};
		}

		/// <summary>
		/// Row 0 holds headers and data row i goes to sheet row i + 1, so 3 result rows fill sheet
		/// rows 1 to 3. Column order and names come from the first row's keys, and every later row
		/// is read by those same keys.
		/// </summary>
		private static byte[] CreateExcelFile(IReadOnlyList<IDictionary<string, dynamic>> sqlScriptResult, IBinaryWorkbookFormatProvider formatProvider)
		{
			CellSelection GenerateCell(Worksheet worksheet, int row, int column) => worksheet.Cells[new CellIndex(row, column)];

			var workbook = new Workbook();
			using (var worksheet = workbook.Worksheets.Add())
			{
				var headerNames = sqlScriptResult[0]
					.Keys
					.Select((val, colIdx) => new { value = val, colIdx })
					.ToList();

				// 1. Generate headers
				foreach (var columnHeaderName in headerNames)
				{
					var cell = GenerateCell(worksheet, 0, columnHeaderName.colIdx);
					cell.SetValue(columnHeaderName.value);
				}

				// 2. Generate actual cells with data
				for (var i = 0; i < sqlScriptResult.Count; i++)
				{
					foreach (var headerName in headerNames)
					{
						// The value is looked up by header name, not by position, so a row whose
						// keys are in a different order still lands in the right columns.
						var cellValue = sqlScriptResult[i][headerName.value];
						var cell = GenerateCell(worksheet, i + 1, headerName.colIdx);

						// The format is set before the value, so text cells get the "@" text
						// format and do not have strings such as "007" turned into numbers.
						cell.SetFormat(GetExpectedFormat(cellValue));
						switch (cellValue)
						{
							case null:
								break;

							case decimal realDecimal:
								// Decimals are written as doubles, so values with more precision
								// than a double are rounded.
								cell.SetValue(decimal.ToDouble(realDecimal));
								break;

							case string text:
								cell.SetValue(text);
								break;

							case bool flag:
								cell.SetValue(flag);
								break;

							case DateTime date:
								cell.SetValue(date);
								break;

							// Integer and floating types are all stored as double, so a long above
							// 2^53 loses exactness.
							case byte or sbyte or short or ushort or int or uint or long or ulong or float or double:
								cell.SetValue(Convert.ToDouble((object)cellValue, CultureInfo.InvariantCulture));
								break;

							default:
								// Any other type, such as Guid or byte[], is written as its
								// invariant-culture string.
								cell.SetValue(Convert.ToString((object)cellValue, CultureInfo.InvariantCulture));
								break;
						}
					}
				}

				return formatProvider.Export(workbook);
			}
		}

		/// <summary>
		/// Picks the cell format from the runtime type of the value: text for strings, "d.m.yyyy"
		/// for DateTime and "General" for everything else, including null.
		/// </summary>
		internal static CellValueFormat GetExpectedFormat(dynamic cellValue)
		{
			switch (cellValue)
			{
				case string:
					return new CellValueFormat("@");
				case DateTime:
					return new CellValueFormat("d.m.yyyy");
				default:
					return new CellValueFormat("General");
			}
		}

		/// <summary>
		/// The header row comes from the first row's keys, but each data row is written in its own
		/// key enumeration order. Columns therefore line up only when every row enumerates its keys
		/// in that same order.
		/// </summary>
		private static async Task<FileAttachment> ProcessCsvSqlScriptAttachment(SqlScriptAttachment attachment, IReadOnlyList<IDictionary<string, dynamic>> sqlScriptResult)
		{
			using var memoryStream = new MemoryStream();
			await using var writer = new StreamWriter(memoryStream);
			using var reader = new StreamReader(memoryStream);
			await using var csv = new CsvWriter(writer, CultureInfo.InvariantCulture, leaveOpen: false);

			foreach (var columnHeaderName in sqlScriptResult[0].Keys)
			{
				csv.WriteField(columnHeaderName);
			}
			await csv.NextRecordAsync();

			foreach (var row in sqlScriptResult)
			{
				foreach (var column in row)
				{
					var val = column.Value;
					csv.WriteField(val);
				}
				await csv.NextRecordAsync();
			}

			// Flushing pushes the StreamWriter's buffered text into the MemoryStream; without it
			// the byte array would be missing the tail of the CSV.
			await writer.FlushAsync();
			memoryStream.Position = 0;

			await reader.ReadToEndAsync();

			var fileNameWithoutExtension = attachment.FileName ?? "";
			var fileName = fileNameWithoutExtension + ".csv";
			// ToArray copies the whole buffer regardless of Position, so the bytes are the
			// complete UTF-8 CSV.
			var bytes = memoryStream.ToArray();

			return new FileAttachment
			{
				FileName = fileName,
				FileNameWithoutExtension = fileNameWithoutExtension,
				FileBody = bytes
			};
		}

		private async Task<FileAttachment> ProcessRENLARELFileAttachment(RENLARELFileAttachment attachment)
		{
			// The stored path is expanded by the email service, and the prefix check must pass
			// before any disk read, so files outside the permitted root are only logged and never
			// read.
			var fPath = _emailService.GetFullRenlarelFileAttachmentPath(attachment.FilePath);

			if (!_emailService.IsRenlarelFileAttachmentPrefixPathValid(fPath))
			{
				await UpdatePipelineLog($"\nWarning: Couldn't add {attachment.GetType().Name} ({fPath}) - file path does not exist or does not belong to the RENLAREL Service ProgramData path.");
				return null;
			}

			var fName = Path.GetFileName(fPath);
			var fNameWithoutExt = Path.GetFileNameWithoutExtension(fPath);

			// The whole file is read into memory; its size is only checked later, in
			// UploadAttachment.
			var bts = await File.ReadAllBytesAsync(fPath);

			return new FileAttachment
			{
				FileName = fName,
				FileNameWithoutExtension = fNameWithoutExt,
				FileBody = bts
			};
		}

		private async Task<string> UploadAttachment(FileAttachment file, IEmailStepAttachment attachment)
		{
			using var stream = new MemoryStream(file.FileBody);
			// FormFile takes the name without extension as the form field name and the full name
			// as the file name.
			var fileModel = new FormFile(stream, 0, stream.Length, file.FileNameWithoutExtension, file.FileName);

			var emailAttachmentMaxSize = _emailService.GetAttachmentFileSizeLimit(_connectionCredentials);
			// The limit is configured in megabytes, so 10 becomes 10 * 1024 * 1024 = 10,485,760
			// bytes.
			var emailAttachmentMaxSizeBytes = emailAttachmentMaxSize * 1024 * 1024;

			if (!_fileValidatorService.ValidateFileSize(fileModel, emailAttachmentMaxSizeBytes))
			{
				await UpdatePipelineLog($"\nWarning: Couldn't add {attachment.GetType().Name} ({attachment.Name}) - file exceeds the maximum allowed size ({emailAttachmentMaxSize} MB).");
				return null;
			}

			var uploadFileModel = new UploadFileModel
			{
				File = fileModel
			};

			var uploadFileResult = await _fileService.UploadFile(_connectionCredentials, uploadFileModel);
			// The uploaded file's ID is read from the upload's output parameters, and StartStep
			// puts it in the email's attachment list.
			var outputFileID = uploadFileResult.Output[SqlCommandOutputParams.OutputID];

			return outputFileID;
		}

		//####################################################################################################
		// HELPERS
		//####################################################################################################
		private async Task UpdatePipelineLog(string message)
		{
			// Each message is added to this step's log under the current execution and pipeline,
			// so the warnings and errors above all end up in the same step log.
			await _pipelineStepLogService.UpdatePipelineStepLogMessage(_connectionCredentials, _executionID, _step.PipelineID, _step.StepID, message, false);
		}

		/// <summary>
		/// Email steps do not support test runs; the call always throws NotSupportedException.
		/// </summary>
		public Task<int> TestStep(ConnectionCredentials connectionCredentials, PipelineStep step, CancellationTokenSource cancellationToken)
		{
			throw new NotSupportedException();
		}
	}
}
