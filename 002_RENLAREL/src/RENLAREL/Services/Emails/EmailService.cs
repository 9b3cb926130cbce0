/*
 * Reads and writes email records through two stored procedures on a cluster connection, and
 * resolves attachment paths under the program data directory. Reads go through GetEmails, which
 * fetches every row, so the pending filter runs in memory. Writes go through PostEmail:
 * CreateEmail and SetEmailAsSent first set the status and a UTC timestamp on the caller's Email
 * object, then post the whole record. The attachment helpers build on a program data path that is
 * forced to end with a directory separator.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Emails;

namespace RENLAREL.Services.Emails
{
    // Based on system.spGET_Emails and system.spPOST_Email

    public class EmailService : IEmailService
    {
        private readonly IClusterConnector _clusterConnector;
        private readonly IFileSystemService _fileSystemService;
        private readonly IProgramDataService _programDataService;
        private readonly IUserPreferenceService _userPreferenceService;

        public EmailService(IClusterConnector clusterConnector, IFileSystemService fileSystemService, IProgramDataService programDataService, IUserPreferenceService userPreferenceService)
        {
            _clusterConnector = clusterConnector;
            _fileSystemService = fileSystemService;
            _programDataService = programDataService;
            _userPreferenceService = userPreferenceService;
        }

        /// <summary>
        /// Calls GetEmails without an ID, so the procedure receives an empty EmailID; the result is
        /// unwrapped by the ToData extension.
        /// </summary>
        public async Task<IReadOnlyCollection<Email>> GetAllEmails(ConnectionCredentials connectionCredentials) => await GetEmails(connectionCredentials).ToData();

        public async Task<IReadOnlyCollection<Email>> GetAllPendingEmails(ConnectionCredentials connectionCredentials)
        {
            var emails = await GetAllEmails(connectionCredentials);
            // Every email is fetched and then filtered here, so the cost grows with the whole
            // table, not with the pending count.
            var pendingEmails = emails.Where(e => e.EmailStatus == EmailStatus.Pending).ToList();
            return pendingEmails;
        }

        public async Task<string> CreateEmail(ConnectionCredentials connectionCredentials, Email email)
        {
            // These changes are made on the caller's object before posting, so the caller sees the
            // new status and CreationDate even if the post fails.
            email.EmailStatus = EmailStatus.Pending;
            email.CreationDate = DateTime.UtcNow;

            var outputResult = await PostEmail(connectionCredentials, email);

            // The new ID comes back through the OutputID output parameter requested in PostEmail.
            return outputResult.Output[SqlCommandOutputParams.OutputID];
        }

        public async Task<ExecuteSqlCommandResult> SetEmailAsSent(ConnectionCredentials connectionCredentials, Email email)
        {
            // Goes through the same procedure as creation, sending the email's current EmailID
            // along with the new status and PostDate.
            email.EmailStatus = EmailStatus.Sent;
            email.PostDate = DateTime.UtcNow;

            var result = await PostEmail(connectionCredentials, email);
            return result;
        }

        private async Task<ExecuteSqlCommandResult> PostEmail(ConnectionCredentials connectionCredentials, Email email)
        {
            // A null EmailID is sent as "*". Dates are formatted with invariant culture as ISO
            // 8601 with milliseconds and a literal Z, matching the UTC values set by the callers.
            return await _clusterConnector.ExecuteAsync(connectionCredentials, "system.spPOST_Email",
                new
                {
                    EmailID = email.EmailID ?? "*",
                    email.EmailSubject,
                    email.EmailRecipients,
                    email.EmailText,
                    email.EmailAttachments,
                    email.EmailStatusCODE,
                    email.SourceTypeCODE,
                    email.SourceID,
                    CreationDate = email?.CreationDate?.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                    PostDate = email?.PostDate?.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)
                },
                new[] { SqlCommandOutputParams.OutputID },
                null,
                default,
                true);
        }

        /// <summary>
        /// A null emailID becomes an empty string, which is what GetAllEmails relies on.
        /// </summary>
        private async Task<GetStoredProcedureResult<IReadOnlyCollection<Email>>> GetEmails(ConnectionCredentials connectionCredentials, string emailID = null) =>
            await _clusterConnector.GetCollection<Email>(connectionCredentials, "system.spGET_Emails", new { EmailID = emailID ?? string.Empty });

        public async Task<long> GetAttachmentFileSizeLimit(ConnectionCredentials connectionCredentials)
        {
            // The setting falls back to 5 and is returned unchanged, with no unit conversion.
            var attachmentFileSizeLimitMB = await _userPreferenceService.GetNumberSetting(connectionCredentials, "IntegrationPreferencesEmailAttachmentFileSizeLimit", 5);

            return attachmentFileSizeLimitMB;
        }

        public string GetRenlarelFileAttachmentPrefixPath()
        {
            var programDataPath = _programDataService.GetProgramDataPath();

            // For example, "/data" becomes "/data/" on Unix, so a prefix check against it cannot
            // match a sibling such as "/data2".
            programDataPath = !programDataPath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? $"{programDataPath}{Path.DirectorySeparatorChar}" : programDataPath;

            return programDataPath;
        }

        public string GetFullRenlarelFileAttachmentPath(string filePath)
        {
            var prefixPath = GetRenlarelFileAttachmentPrefixPath();
            // Path.Combine discards the prefix when filePath is already rooted, so rooted input
            // comes back unchanged.
            var fullPath = Path.Combine(prefixPath, filePath);

            return fullPath;
        }

        public bool IsRenlarelFileAttachmentPrefixPathValid(string filePath)
        {
            var prefixPath = GetRenlarelFileAttachmentPrefixPath();

            // The path must exist and lie under the prefix; the prefix test is skipped when the
            // file does not exist.
            return _fileSystemService.FilePathExists(filePath) && _fileSystemService.FilePathStartsWith(filePath, prefixPath);
        }
    }
}
