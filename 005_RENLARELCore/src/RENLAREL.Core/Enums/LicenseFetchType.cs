namespace RENLAREL.Core.Enums;

/// <summary>
/// LicenseKey is listed first, so it is the enum's default value 0.
/// </summary>
public enum LicenseFetchType
{
    /// <summary>
    /// Fetch license from license server with key. 
    /// </summary>
    LicenseKey,

    /// <summary>
    /// Use local license file.
    /// </summary>
    LicenseFile
}
