// Stand-in for IdentityServer8.Events (not served): the sign-in events RENLAREL raises.
using System;

namespace IdentityServer8.Events
{
    public enum EventTypes
    {
        Success = 1,
        Failure = 2,
        Information = 3,
        Error = 4,
    }

    public abstract class Event
    {
        protected Event(string category, string name, EventTypes type, int id, string message = null)
        {
            this.Category = category;
            this.Name = name;
            this.EventType = type;
            this.Id = id;
            this.Message = message;
        }

        public string Category { get; }

        public string Name { get; }

        public EventTypes EventType { get; }

        public int Id { get; }

        public string Message { get; set; }

        public DateTime TimeStamp { get; } = DateTime.UtcNow;
    }

    public class UserLoginSuccessEvent : Event
    {
        public UserLoginSuccessEvent(string provider, string providerUserId, string subjectId, string name, bool interactive = true, string clientId = null)
            : base("Authentication", "User Login Success", EventTypes.Success, 1000)
        {
            this.Provider = provider;
            this.ProviderUserId = providerUserId;
            this.SubjectId = subjectId;
            this.DisplayName = name;
            this.Interactive = interactive;
            this.ClientId = clientId;
        }

        public string Provider { get; }

        public string ProviderUserId { get; }

        public string SubjectId { get; }

        public string DisplayName { get; }

        public bool Interactive { get; }

        public string ClientId { get; }
    }

    public class UserLoginFailureEvent : Event
    {
        public UserLoginFailureEvent(string username, string error, bool interactive = true, string clientId = null)
            : base("Authentication", "User Login Failure", EventTypes.Failure, 1001, error)
        {
            this.Username = username;
            this.Interactive = interactive;
            this.ClientId = clientId;
        }

        public string Username { get; }

        public bool Interactive { get; }

        public string ClientId { get; }
    }
}
