using Microsoft.AspNetCore.Http;

namespace RENLAREL.Models;

/// <summary>
/// An uploaded file.
/// </summary>
public class UploadFileModel
{
    public IFormFile File { get; set; }
}
