namespace RENLAREL.Models.Integration.Companies;

/// <summary>
/// A KrExport (DATEV) extraction template: the command and the file it writes.
/// </summary>
public class KrexpFile
{
    public string NameOfScriptFile { get; set; }
    public string TargetFileName { get; set; }
    public KrexpCommand Command { get; set; }

    /// <summary>
    /// Default values of placeholders, e.g. "{krexport_path}".
    /// </summary>
    public Dictionary<string,string> Defaults { get; set; } = new();
}
