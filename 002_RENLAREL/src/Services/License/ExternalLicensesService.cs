using Microsoft.Extensions.Options;
using RENLAREL.Models.AppConfiguration;

namespace RENLAREL.Services.License
{
    /// <summary>
    /// Reads the keys of the third-party components from the "AppConfiguration:ExternalLicenses" settings.
    /// </summary>
    public class ExternalLicensesService : IExternalLicensesService
    {
        private readonly ExternalLicenses _externalLicenses;

        public ExternalLicensesService(IOptionsSnapshot<ExternalLicenses> externalLicenses)
        {
            _externalLicenses = externalLicenses.Value ?? new ExternalLicenses();
        }

        public string GetFlexmonsterLicense()
        {
            return _externalLicenses.Flexmonster ?? string.Empty;
        }

        public bool HasFlexmonsterLicense()
        {
            return !string.IsNullOrWhiteSpace(_externalLicenses.Flexmonster);
        }

        public string GetWellanoERPConnectLicense()
        {
            return _externalLicenses.WellanoERPConnect ?? string.Empty;
        }

        public bool HasWellanoERPConnectLicense()
        {
            return !string.IsNullOrWhiteSpace(_externalLicenses.WellanoERPConnect);
        }
    }
}
