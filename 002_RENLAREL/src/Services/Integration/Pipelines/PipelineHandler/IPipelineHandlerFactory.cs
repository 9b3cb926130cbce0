/*
 * Declares a factory returning an IPipelineHandler.
 */
namespace RENLAREL.Services.Integration.Pipelines.PipelineHandler
{
    public interface IPipelineHandlerFactory
    {
        IPipelineHandler GetPipelineHandler();
    }
}
