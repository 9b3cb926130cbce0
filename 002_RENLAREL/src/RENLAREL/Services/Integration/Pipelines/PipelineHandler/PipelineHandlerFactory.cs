/*
 * Hands out pipeline handlers built from the factory's service provider, its core settings and a
 * delegate that returns an IProcessService for a string key.
 */
using Microsoft.Extensions.Options;
using RENLAREL.Models.AppConfiguration;
using System;

namespace RENLAREL.Services.Integration.Pipelines.PipelineHandler
{
    public class PipelineHandlerFactory : IPipelineHandlerFactory
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IOptions<CoreSettings> _coreSettings;
        private readonly Func<string, IProcessService> _processDelegate;

        public PipelineHandlerFactory(IServiceProvider serviceProvider, IOptions<CoreSettings> coreSettings, Func<string, IProcessService> processDelegate)
        {
            _serviceProvider = serviceProvider;
            _coreSettings = coreSettings;
            _processDelegate = processDelegate;
        }

        public IPipelineHandler GetPipelineHandler()
        {
            // A new handler is created on each call, but every handler receives the same
            // dependency instances held by this factory.
            return new PipelineHandler(_serviceProvider, _coreSettings, _processDelegate);
        }
    }
}
