using RENLAREL.Models;
using RENLAREL.Validators;

namespace RENLAREL.Services
{
    /// <summary>
    /// Gathers what step validation needs to know about a database (see <see cref="ValidationService"/>).
    /// </summary>
    public interface IValidationService
    {
        /// <summary>
        /// The data sources and connectors of the database.
        /// </summary>
        Task<ValidationPayload> GetValidationPayload(ConnectionCredentials connectionCredentials);
    }
}
