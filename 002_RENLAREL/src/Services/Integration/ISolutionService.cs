using RENLAREL.Models;
using RENLAREL.Models.Modules;

namespace RENLAREL.Services.Integration
{
    /// <summary>
    /// The integration modules of a database (see <see cref="SolutionService"/>).
    /// </summary>
    public interface ISolutionService
    {
        /// <summary>
        /// Returns the modules that are activated on the database.
        /// </summary>
        Task<List<Module>> GetModules(ConnectionCredentials connectionCredentials, string sourceSystem, string sourceType);

        /// <summary>
        /// Returns installed unsupported modules.
        /// </summary>
        List<Module> GetInstalledModules(ConnectionCredentials connectionCredentials);
    }
}
