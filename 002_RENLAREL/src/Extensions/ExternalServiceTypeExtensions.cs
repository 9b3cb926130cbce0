using RENLAREL.Models;

namespace RENLAREL.Extensions
{
    /// <summary>
	/// <see cref="ExternalServiceTypeExtensions"/> is a extension class for <see cref="RENLAREL.Models.ExternalServiceType"/> class.
    /// It provides methods for converting <see cref="ExternalServiceType"/> to string description.
    /// </summary>
    public static class ExternalServiceTypeExtensions
    {
        /// <summary>
        /// Converts <see cref="ExternalServiceType"/> to string description.
        /// </summary>
        /// <param name="externalServiceType">The external service type.</param>
        /// <returns>The string description of the external service type.</returns>
        public static string ToDescription(this ExternalServiceType externalServiceType) => externalServiceType switch
        {
            ExternalServiceType.Monitoring => "Monitoring service",
            ExternalServiceType.Sidebar => "Sidebar",
            _ => "External service",
        };
    }
}
