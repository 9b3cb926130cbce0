using Microsoft.AspNetCore.Http;

namespace RENLAREL.Models;

/// <summary>
/// An icon uploaded from a form.
/// </summary>
public class UploadIconModel
{
    /// <summary>The name under which the icon is stored.</summary>
    public string IconName { get; set; }

    /// <summary>The uploaded image file.</summary>
    public IFormFile IconFile { get; set; }
}
