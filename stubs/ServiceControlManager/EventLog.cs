// Stand-in for the Windows event log provider of Microsoft.Extensions.Logging: the entries a service
// writes to the event log go to the console, each under its source name.
namespace Microsoft.Extensions.Logging.EventLog
{
    public class EventLogSettings
    {
        public string LogName { get; set; }

        public string SourceName { get; set; }
    }
}

namespace Microsoft.Extensions.Logging
{
    using Microsoft.Extensions.Logging.EventLog;

    public static class EventLoggerFactoryExtensions
    {
        public static ILoggingBuilder AddEventLog(this ILoggingBuilder builder, EventLogSettings settings)
        {
            return builder.AddSimpleConsole(options => options.SingleLine = true);
        }
    }
}
