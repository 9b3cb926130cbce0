/*
 * Implements the installer settings contract with defaults, so a new instance has no null member
 * except ServiceAccount. Strings start empty, lists start empty, both consent flags start false
 * and the license fetch mode starts at LicenseKey.
 */
using RENLAREL.Core.Enums;
using RENLAREL.Core.Security;
using System;
using System.Collections.Generic;

namespace RENLAREL.Core.Data.Poco
{
    public class MsiProperty : IMsiProperty
    {
        /// <summary>
        /// Has no initializer, so it stays null until assigned, unlike every other member here.
        /// Callers must set it before reading its type, user name or password.
        /// </summary>
        public Account ServiceAccount { get; set; }

        public bool IsAgreedToLicenceTerms { get; set; } = false;

        public string ApplicationName { get; set; } = string.Empty;

        public string AppVersion { get; set; } = string.Empty;

        public string InstallPath { get; set; } = string.Empty;

        public string ProgramDataPath { get; set; } = string.Empty;

        public string ServiceName { get; set; } = string.Empty;

        public string LicenseKey { get; set; } = string.Empty;

        public string LicenseFilePath { get; set; } = string.Empty;

        public LicenseFetchType LicenseFetchType { get; set; } = LicenseFetchType.LicenseKey;

        public List<Uri> Urls { get; set; } = new List<Uri>();

        public string CertificateThumbprint { get; set; } = string.Empty;

        public List<string> Administrators { get; set; } = new List<string>();

        public bool IsAgreedToDeleteConfigurationPath { get; set; } = false;

    }
}
