/*
 * Declares the settings an installer run carries: the service account, application name, version
 * and paths, the service name, license consent, key, file and fetch mode, listening URLs,
 * certificate thumbprint, administrator names and consent to delete configuration.
 */
using RENLAREL.Core.Enums;
using RENLAREL.Core.Security;
using System;
using System.Collections.Generic;

namespace RENLAREL.Core.Data
{
    public interface IMsiProperty
    {
        Account ServiceAccount { get; set; }

        string ApplicationName { get; set; }

        string AppVersion { get; set; }

        string InstallPath { get; set; }

        string ProgramDataPath { get; set; }

        string ServiceName { get; set; }

        bool IsAgreedToLicenceTerms { get; set; }

        string LicenseKey { get; set; }

        string LicenseFilePath { get; set; }

        LicenseFetchType LicenseFetchType { get; set; }

        List<Uri> Urls { get; set; }

        string CertificateThumbprint { get; set; }

        List<string> Administrators { get; set; }

        bool IsAgreedToDeleteConfigurationPath { get; set; }
    }
}
