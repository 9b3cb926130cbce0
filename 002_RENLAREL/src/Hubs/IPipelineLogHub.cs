using RENLAREL.Models.Integration.Pipelines;

namespace RENLAREL.Hubs
{
    /// <summary>
    /// Client methods of <see cref="PipelineLogHub"/>.
    /// </summary>
    public interface IPipelineLogHub
    {
        /// <summary>
        /// A pipeline log was written or updated.
        /// </summary>
        Task PipelineLogPosted(PipelineLog postedLog);

        /// <summary>
        /// A pipeline step log was written or updated.
        /// </summary>
        Task PipelineStepLogPosted(PipelineStepLog postedStepLog);
    }
}
