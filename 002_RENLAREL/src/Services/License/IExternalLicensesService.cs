/*
 * Declares getters for two external license strings, each paired with a bool presence check.
 */
namespace RENLAREL.Services.License
{
    public interface IExternalLicensesService
    {
        string GetFlexmonsterLicense();

        bool HasFlexmonsterLicense();

        string GetWellanoERPConnectLicense();

        bool HasWellanoERPConnectLicense();
    }
}
