/*
 * Sends queued emails through scheduled background jobs. An hourly named job walks every
 * configured server and registered database and skips those whose info call fails or reports an
 * inactive user. For each remaining database, it resends the oldest pending emails up to the
 * configured batch size. SendEmail instead schedules a one-off immediate job per email, keyed by
 * the email's ID. Both paths end in SendSingleEmail, which loads attachments, hands the message to
 * the sender service and then marks the email as sent.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Services.Emails;
using Serilog;

namespace RENLAREL.Services.Schedulers.EmailScheduler;

public class EmailScheduler : IEmailScheduler
{
    /// <summary>
    /// Name of the hourly job and the prefix of each per-email job name, so either kind of job can
    /// be removed by name.
    /// </summary>
    private readonly string SendEmailsJobName = "SendEmailsJob";

    private readonly EmailConfig _emailConfig;
    private readonly IEmailService _emailService;
    private readonly IEmailSenderService _emailSenderService;
    private readonly IFileService _fileService;
    private readonly IConfiguration _configuration;
    private readonly IConfigurationService _configurationService;

    public EmailScheduler(IOptionsSnapshot<EmailConfig> emailConfig, IEmailService emailService,
        IEmailSenderService emailSenderService, IFileService fileService, IConfiguration configuration,
        IConfigurationService configurationService)
    {
        // The batch size is taken from the options snapshot once, at construction.
        _emailConfig = emailConfig.Value;
        _emailService = emailService;
        _emailSenderService = emailSenderService;
        _fileService = fileService;
        _configuration = configuration;
        _configurationService = configurationService;
    }

    public void RegisterPeriodicJob()
    {
        // Any job already held under this name is removed before the new schedule is set.
        FluentSchedulerHelper.RemoveJobFromScheduler(SendEmailsJobName);

        async Task resendAction()
        {
            // Catches everything, so a failure is logged inside the job instead of escaping to the
            // scheduler.
            try
            {
                await ResendEmails();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occured during 'Resend email' scheduled job. Error: {GetFullMessage}",
                    ex.GetFullMessage());
            }
        }

        FluentSchedulerHelper.SetSchedule(SendEmailsJobName, new(resendAction, r => r.Every(1).Hours()));
    }

    //Runs periodically to resend all emails that failed to send on the first attempt
    private async Task ResendEmails()
    {
        // A missing section yields null, and the run ends without any work.
        var databases = _configuration.GetSection("AppConfiguration:CoreSettings:DatabaseServers")
            .Get<RENLAREL.Models.AppConfiguration.DatabaseServers>();

        if (databases == null)
        {
            return;
        }

        foreach (var (server, database) in databases)
        {
            foreach (var databaseDefinition in database.RegisteredDatabases)
            {
                // Credentials are built for each registered database with the fixed user name
                // "SQL".
                var connectionCredentials = new ConnectionCredentials
                {
                    ServerName = server, ClusterName = databaseDefinition.Name,
                    Username = "SQL"
                };

                try
                {
                    // skip unavailable databases
                    var dbInfo = await _configurationService.GetDbInfo(connectionCredentials);
                    // A database whose info call throws, or whose user is not active, is skipped
                    // rather than ending the run.
                    if (!dbInfo.IsActiveUser)
                    {
                        continue;
                    }
                }
                catch (Exception)
                {
                    continue;
                }

                // Errors here are caught inside TryResendEmailsForCluster, so the loop moves on to
                // the next database.
                await TryResendEmailsForCluster(connectionCredentials);
            }
        }
    }

    /// <summary>
    /// Runs one resend pass for a single cluster straight away, with the same error handling as the
    /// hourly job.
    /// </summary>
    public async Task RunInitialJob(ConnectionCredentials connectionCredentials)
    {
        await TryResendEmailsForCluster(connectionCredentials);
    }

    private async Task TryResendEmailsForCluster(ConnectionCredentials connectionCredentials)
    {
        // SQL exceptions are logged as connection problems and any other exception as a scheduling
        // problem. Neither is rethrown.
        try
        {
            await ResendEmailsForCluster(connectionCredentials);
        }
        catch (Exception ex) when (ex is Microsoft.Data.SqlClient.SqlException)
        {
            Log.Error(ex,
                "Unable to connect to following 'server/database' during 'Resend email' scheduled job: '{Server}/{ClusterName}'. Error: {GetFullMessage}",
                connectionCredentials.ServerName, connectionCredentials.ClusterName, ex.GetFullMessage());
        }
        catch (Exception ex)
        {
            Log.Error(ex,
                "Unable to schedule email(s) during 'Resend email' scheduled job under following server/database: '{Server}/{ClusterName}'. Error: {GetFullMessage}",
                connectionCredentials.ServerName, connectionCredentials.ClusterName, ex.GetFullMessage());
        }
    }

    private async Task ResendEmailsForCluster(ConnectionCredentials connectionCredentials)
    {
        var maxAmountOfEmailsToSendPerBatch = _emailConfig.MaxSendEmailsPerBatch;

        // Oldest first. With 250 pending emails and a batch size of 100, the 100 earliest by
        // CreationDate are sent now and the rest wait for later runs. A batch size of 0 sends
        // none.
        var emailsToResend =
            (await _emailService.GetAllPendingEmails(connectionCredentials))
            .OrderBy(e => e.CreationDate)
            .Take(maxAmountOfEmailsToSendPerBatch)
            .ToList();

        if (!emailsToResend.Any())
        {
            return;
        }

        foreach (var email in emailsToResend)
        {
            try
            {
                // A non-SQL failure is logged and the loop goes on to the next email. A
                // SqlException leaves the loop, ends this batch and is logged by
                // TryResendEmailsForCluster.
                await SendSingleEmail(connectionCredentials, email);
            }
            catch (Exception ex) when (ex is not Microsoft.Data.SqlClient.SqlException)
            {
                Log.Error(ex, "Error while trying to resend an email, ID: {EmailID} Error: {GetFullMessage}",
                    email.EmailID, ex.GetFullMessage());
            }
        }
    }

    public void SendEmail(ConnectionCredentials connectionCredentials, RENLAREL.Models.Emails.Email email)
    {
        var jobName =
            SendEmailsJobName + "_" +
            email.EmailID; //we don't need to generate a guid - use simple id of email - easier to debug

        // Any job already queued for this email is removed first, so an email that is no longer
        // Pending also loses its queued send before the early return.
        FluentSchedulerHelper.RemoveJobFromScheduler(jobName);

        if (email.EmailStatus != RENLAREL.Models.Emails.EmailStatus.Pending)
        {
            return;
        }

        async Task resendAction()
        {
            try
            {
                await SendSingleEmail(connectionCredentials, email);
            }
            catch (Exception ex)
            {
                Log.Error("Error while trying to send an email, ID: {EmailID} Error: {GetFullMessage}", email.EmailID,
                    ex.GetFullMessage());
            }
        }

        // Runs once, immediately, under the per-email job name.
        FluentSchedulerHelper.SetSchedule(jobName, new(resendAction, r => r.Now()));
    }

    private async Task SendSingleEmail(ConnectionCredentials connectionCredentials, RENLAREL.Models.Emails.Email email)
    {
        var attachments = new List<RENLAREL.Models.Emails.FileAttachment>();

        // Each stored path is fetched through the file service, with the other three arguments
        // left empty.
        foreach (var attachmentPath in email.EmailAttachmentsArray)
        {
            var fileContent =
                await _fileService.GetFile(connectionCredentials, "", "", "", attachmentPath).ToData();

            // The attachment's FileName takes the name with extension, while
            // FileNameWithoutExtension takes the file service's FileName.
            attachments.Add(new()
            {
                FileName = fileContent.FileNameWithExtension,
                FileNameWithoutExtension = fileContent.FileName,
                FileBody = fileContent.FileBody
            });
        }

        var emailToSend = new RENLAREL.Models.Emails.EmailToSend
        {
            EmailID = email.EmailID,
            EmailRecipients = email.EmailRecipients,
            EmailSubject = email.EmailSubject,
            EmailText = email.EmailText,
            EmailAttachments = attachments
        };

        await _emailSenderService.Send(emailToSend);

        // The email is marked as sent only after Send returns. If sending or loading an attachment
        // throws, this line is never reached and the email stays unmarked.
        await _emailService.SetEmailAsSent(connectionCredentials, email);
    }
}
