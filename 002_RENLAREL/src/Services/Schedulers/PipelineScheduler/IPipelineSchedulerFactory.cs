/*
 * Declares a factory that hands out PipelineScheduler instances.
 */
using System.Collections.Concurrent;

namespace RENLAREL.Services.Schedulers.PipelineScheduler
{
    public interface IPipelineSchedulerFactory
    {
        PipelineScheduler GetPipelineScheduler();
    }
}
