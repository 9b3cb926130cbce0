/*
 * Declares reading the product license, which may be null, and checking it, optionally against a
 * target database, into a list of errors.
 */
using RENLAREL.Models;
using RENLAREL.Models.License;

namespace RENLAREL.Services.License
{
    public interface IOCTLicenseService
    {
        Task<RENLARELLicense?> GetRENLARELLicenseInformation();

        Task<List<RENLARELLicenseCheckErrors>> CheckRENLARELLicense(ConnectionCredentials? targetDatabaseToVerify = null);
    }
}
