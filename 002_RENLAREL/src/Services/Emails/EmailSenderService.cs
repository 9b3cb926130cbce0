using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Options;
using MimeKit;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.Emails;
using RENLAREL.Validators.AppConfiguration;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace RENLAREL.Services.Emails
{
	/// <summary>
	/// Sends emails over SMTP with the "AppConfiguration:EmailConfig" settings.
	/// </summary>
	public class EmailSenderService : IEmailSenderService
	{
		private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

		private readonly EmailConfig _emailConfig;

		public EmailSenderService(IOptionsSnapshot<EmailConfig> emailConfig)
		{
			_emailConfig = emailConfig.Value;
		}

		public async Task Send(EmailToSend email, string from = null)
		{
			var message = new MimeMessage();
			message.From.Add(MailboxAddress.Parse(from ?? _emailConfig.EmailSenderAddress));
			foreach (var recipient in (email.EmailRecipients ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			{
				message.To.Add(MailboxAddress.Parse(recipient));
			}

			message.Subject = email.EmailSubject ?? string.Empty;

			var body = new BodyBuilder { HtmlBody = email.EmailText ?? string.Empty };
			foreach (var attachment in email.EmailAttachments ?? Enumerable.Empty<FileAttachment>())
			{
				body.Attachments.Add(attachment.FileName, attachment.FileBody);
			}

			message.Body = body.ToMessageBody();

			using var client = await Connect();
			await client.SendAsync(message);
			await client.DisconnectAsync(true);
		}

		/// <summary>
		/// Checks the settings; returns what is wrong, one line each, or an empty string.
		/// </summary>
		public string ValidateConfig()
		{
			var result = new EmailConfigValidator().Validate(_emailConfig ?? new EmailConfig());

			return string.Join(Environment.NewLine, result.Errors.Select(error => error.ErrorMessage));
		}

		/// <summary>
		/// Connects and signs in to the SMTP server; returns the error, or an empty string when it worked.
		/// </summary>
		public async Task<string> TestConnection()
		{
			try
			{
				using var client = await Connect();
				await client.DisconnectAsync(true);

				return string.Empty;
			}
			catch (Exception exception)
			{
				return exception.Message;
			}
		}

		private async Task<SmtpClient> Connect()
		{
			var client = new SmtpClient { Timeout = (int)Timeout.TotalMilliseconds };
			try
			{
				await client.ConnectAsync(_emailConfig.SmtpHost, _emailConfig.SmtpPort, GetSocketOptions(_emailConfig.Encryption));
				if (!string.IsNullOrEmpty(_emailConfig.SmtpUser))
				{
					await client.AuthenticateAsync(_emailConfig.SmtpUser, _emailConfig.SmtpPassword ?? string.Empty);
				}

				return client;
			}
			catch
			{
				client.Dispose();
				throw;
			}
		}

		/// <summary>
		/// "SSL" = TLS from the start, "TLS"/"STARTTLS" = upgrade after connecting, "None" = plain, anything else = as the server offers.
		/// </summary>
		private static SecureSocketOptions GetSocketOptions(string encryption)
		{
			return encryption?.Trim().ToUpperInvariant() switch
			{
				"SSL" => SecureSocketOptions.SslOnConnect,
				"TLS" or "STARTTLS" => SecureSocketOptions.StartTls,
				"NONE" => SecureSocketOptions.None,
				_ => SecureSocketOptions.Auto,
			};
		}
	}
}
