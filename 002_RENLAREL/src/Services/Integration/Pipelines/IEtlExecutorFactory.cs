/*
 * Declares a factory that returns the ETL executor typed as the general IProcessService.
 */
namespace RENLAREL.Services.Integration.Pipelines
{
    public interface IEtlExecutorFactory
    {
        IProcessService GetEtlExecutor();
    }
}
