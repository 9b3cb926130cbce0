/*
 * Declares sending an email, with the sender optional and null by default, plus config validation
 * and a connection test.
 */
using RENLAREL.Models.Emails;
using System.Threading.Tasks;

namespace RENLAREL.Services.Emails
{
	public interface IEmailSenderService
	{
		Task Send(EmailToSend email, string from = null);
		string ValidateConfig();
		Task<string> TestConnection();
	}
}
