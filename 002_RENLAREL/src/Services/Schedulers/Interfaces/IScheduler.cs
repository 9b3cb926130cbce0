/*
 * Declares a scheduler's two steps: an asynchronous initial job run with credentials, and periodic
 * job registration.
 */
using RENLAREL.Models;

namespace RENLAREL.Services.Schedulers
{
    public interface IScheduler
    {
        Task RunInitialJob(ConnectionCredentials connectionCredentials);

        void RegisterPeriodicJob();
    }
}
