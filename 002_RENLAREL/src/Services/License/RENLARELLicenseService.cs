using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.License;

namespace RENLAREL.Services.License
{
    /// <summary>
    /// Reads the RENLAREL licence file (RENLAREL.lic, JSON of <see cref="RENLARELLicense"/>) from the ProgramData folder
    /// and checks it: present, readable, not expired, covering the database, and its key confirmed by the licence server.
    /// </summary>
    public class RENLARELLicenseService : IOCTLicenseService
    {
        private readonly IProgramDataService _programDataService;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly CoreSettings _coreSettings;

        public RENLARELLicenseService(IProgramDataService programDataService, IHttpClientFactory httpClientFactory, IOptionsSnapshot<CoreSettings> coreSettings)
        {
            _programDataService = programDataService;
            _httpClientFactory = httpClientFactory;
            _coreSettings = coreSettings.Value;
        }

        public async Task<RENLARELLicense?> GetRENLARELLicenseInformation()
        {
            var licenseFilePath = _programDataService.GetRENLARELLicenseFilePath();

            if (string.IsNullOrEmpty(licenseFilePath) || !File.Exists(licenseFilePath))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<RENLARELLicense>(await File.ReadAllTextAsync(licenseFilePath));
            }
            catch (JsonException exception)
            {
                Serilog.Log.Warning(exception, "The licence file {LicenseFilePath} cannot be read", licenseFilePath);
                return null;
            }
        }

        public async Task<List<RENLARELLicenseCheckErrors>> CheckRENLARELLicense(ConnectionCredentials? targetDatabaseToVerify = null)
        {
            var errors = new List<RENLARELLicenseCheckErrors>();
            var licenseFilePath = _programDataService.GetRENLARELLicenseFilePath();

            if (string.IsNullOrEmpty(licenseFilePath) || !File.Exists(licenseFilePath))
            {
                errors.Add(RENLARELLicenseCheckErrors.LicenseFileMissing);
                return errors;
            }

            var license = await GetRENLARELLicenseInformation();
            if (license == null || string.IsNullOrWhiteSpace(license.LicenseKey))
            {
                errors.Add(RENLARELLicenseCheckErrors.LicenseInvalid);
                return errors;
            }

            if (license.ValidUntil.HasValue && license.ValidUntil.Value < DateTime.Now)
            {
                errors.Add(RENLARELLicenseCheckErrors.LicenseExpired);
            }

            if (targetDatabaseToVerify != null
                && !(license.Databases ?? Array.Empty<string>()).Contains(targetDatabaseToVerify.ClusterName, StringComparer.OrdinalIgnoreCase))
            {
                errors.Add(RENLARELLicenseCheckErrors.DatabaseNotLicensed);
            }

            if (!await IsConfirmedByLicenseServer(license))
            {
                errors.Add(RENLARELLicenseCheckErrors.LicenseInvalid);
            }

            return errors;
        }

        /// <summary>
        /// Asks the licence server at CoreSettings:LicenseServerUrl whether it issued the key: GET license/validate/KEY,
        /// a success status means yes. No server set, and any failure to get a "yes", count as no.
        /// </summary>
        private async Task<bool> IsConfirmedByLicenseServer(RENLARELLicense license)
        {
            if (string.IsNullOrEmpty(_coreSettings.LicenseServerUrl))
            {
                return false;
            }

            var licenseServerUrl = $"{_coreSettings.LicenseServerUrl.TrimEnd('/')}/license/validate/{Uri.EscapeDataString(license.LicenseKey)}";

            try
            {
                using var client = _httpClientFactory.CreateClient("HttpClient");
                client.Timeout = TimeSpan.FromSeconds(10);
                using var response = await client.GetAsync(licenseServerUrl);

                return response.IsSuccessStatusCode;
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                Serilog.Log.Warning(exception, "The licence server {LicenseServerUrl} did not confirm the licence", licenseServerUrl);
                return false;
            }
        }
    }
}
