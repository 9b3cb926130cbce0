namespace RENLAREL.Core.Data;

using System;
using System.Collections.Generic;
using RENLAREL.Core.Enums;
using RENLAREL.Core.Security;

public interface IMsiProperty
{
    public bool IsAgreedToLicenceTerms { get; set; }
    public string ApplicationName { get; set; }
    public string AppVersion { get; set; }
    public string ServiceName { get; set; }
    public Account ServiceAccount { get; set; }
    public string InstallPath { get; set; }
    public string ProgramDataPath { get; set; }
    public string LicenseKey { get; set; }
    public string LicenseFilePath { get; set; }
    public LicenseFetchType LicenseFetchType { get; set; }
    public List<Uri> Urls { get; set; }
    public string CertificateThumbprint { get; set; }
    public List<string> Administrators { get; set; }
    public bool IsAgreedToDeleteConfigurationPath { get; set; }
}
