using Microsoft.AspNetCore.Http;

namespace RENLAREL.Models.ImportExport;

/// <summary>
/// An uploaded object file to import and the values of its script variables.
/// </summary>
public class ImportObjectModel
{
    public IFormFile ObjectFile { get; set; }
    public Dictionary<ImportObjectParameters,string> ImportObjectParameters { get; set; } = new();
}
