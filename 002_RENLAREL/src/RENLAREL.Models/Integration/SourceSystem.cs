using RENLAREL.Models.Modules;

namespace RENLAREL.Models.Integration;

/// <summary>
/// A source system and the modules (connectors) installed for it.
/// </summary>
public class SourceSystem
{
    public string Name { get; set; }
    public string ShortName { get; set; }
    public string SourceType { get; set; }
    public List<Module> Modules { get; set; } = new();
}
