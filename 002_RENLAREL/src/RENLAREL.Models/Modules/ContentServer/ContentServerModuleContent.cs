namespace RENLAREL.Models.Modules.ContentServer;

/// <summary>
/// A content of an exported or downloaded module.
/// </summary>
public class ContentServerModuleContent
{
    public string ContentName { get; set; }
    public string ContentType { get; set; }
    public string TechnicalType { get; set; }
    public string ContentDescription { get; set; }
    public string ContentValue { get; set; }
    public string ContentDelete { get; set; }
}
