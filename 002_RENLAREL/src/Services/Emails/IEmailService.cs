/*
 * Declares email records kept per database connection: listing all emails or only pending ones,
 * creating one, marking one as sent and reading the attachment size limit. Path helpers return the
 * attachment prefix path, expand a file path to a full path and check a path against that prefix.
 */
using RENLAREL.Models;
using RENLAREL.Models.Emails;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENLAREL.Services.Emails
{
    public interface IEmailService
    {
	    Task<IReadOnlyCollection<Email>> GetAllEmails(ConnectionCredentials connectionCredentials);

	    Task<IReadOnlyCollection<Email>> GetAllPendingEmails(ConnectionCredentials connectionCredentials);

        Task<string> CreateEmail(ConnectionCredentials connectionCredentials, Email email);

        Task<ExecuteSqlCommandResult> SetEmailAsSent(ConnectionCredentials connectionCredentials, Email email);

        Task<long> GetAttachmentFileSizeLimit(ConnectionCredentials connectionCredentials);

        string GetRenlarelFileAttachmentPrefixPath();
        string GetFullRenlarelFileAttachmentPath(string filePath);
        bool IsRenlarelFileAttachmentPrefixPathValid(string filePath);
    }
}
