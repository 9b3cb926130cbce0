namespace RENLAREL.Models.Integration.Companies;

/// <summary>
/// The arguments of a KrExport command (name and value of each).
/// </summary>
public class KrexpCommand
{
    public Dictionary<string,string> Parameters { get; set; } = new();
}
