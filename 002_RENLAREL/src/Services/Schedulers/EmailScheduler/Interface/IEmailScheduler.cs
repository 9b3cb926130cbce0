/*
 * Extends IScheduler with a synchronous SendEmail that takes credentials and one Email.
 */
using RENLAREL.Models;
using RENLAREL.Models.Emails;

namespace RENLAREL.Services.Schedulers.EmailScheduler
{
    public interface IEmailScheduler : IScheduler
    {
        void SendEmail(ConnectionCredentials connectionCredentials, Email email);
    }
}
