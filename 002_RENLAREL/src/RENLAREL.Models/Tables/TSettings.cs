namespace RENLAREL.Models.Tables;

/// <summary>
/// A row of the settings table (system.pGET_Settings).
/// </summary>
public class TSettings
{
    public string SettingID { get; set; }

    /// <summary>
    /// "BOOLEAN", "NUMBER", "TEXT" or "JSON": which value column holds the value.
    /// </summary>
    public string DataTypeCODE { get; set; }
    public long ValueInt { get; set; }
    public string ValueText { get; set; }
    public string ValueJSON { get; set; }
}
