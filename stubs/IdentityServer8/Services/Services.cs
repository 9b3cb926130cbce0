// Stand-in for IdentityServer8.Services (not served): the interaction, event and profile services. The stand-in has
// no authorize endpoint, so no return URL belongs to an authorization request; events are written to the log.
using System;
using System.Threading.Tasks;
using IdentityServer8.Events;
using IdentityServer8.Models;
using Microsoft.Extensions.Logging;

namespace IdentityServer8.Services
{
    public interface IIdentityServerInteractionService
    {
        /// <summary>Whether <paramref name="returnUrl"/> continues an authorization request of this service.</summary>
        bool IsValidReturnUrl(string returnUrl);

        /// <summary>The authorization request <paramref name="returnUrl"/> continues, or null.</summary>
        Task<AuthorizationRequest> GetAuthorizationContextAsync(string returnUrl);
    }

    public interface IEventService
    {
        Task RaiseAsync(Event evt);
    }

    public interface IProfileService
    {
        Task GetProfileDataAsync(ProfileDataRequestContext context);

        Task IsActiveAsync(IsActiveContext context);
    }

    internal sealed class InteractionService : IIdentityServerInteractionService
    {
        // No OpenID Connect authorize endpoint runs in this stand-in: no authorization request is ever pending.
        public bool IsValidReturnUrl(string returnUrl) => false;

        public Task<AuthorizationRequest> GetAuthorizationContextAsync(string returnUrl) => Task.FromResult<AuthorizationRequest>(null);
    }

    internal sealed class LoggingEventService : IEventService
    {
        private readonly ILogger<LoggingEventService> logger;

        public LoggingEventService(ILogger<LoggingEventService> logger)
        {
            this.logger = logger;
        }

        public Task RaiseAsync(Event evt)
        {
            ArgumentNullException.ThrowIfNull(evt);
            var level = evt.EventType is EventTypes.Failure or EventTypes.Error ? LogLevel.Warning : LogLevel.Information;
            this.logger.Log(level, "{Category} event {EventId} '{EventName}' ({EventType}): {Message} {@Event}",
                evt.Category, evt.Id, evt.Name, evt.EventType, evt.Message, evt);
            return Task.CompletedTask;
        }
    }
}
