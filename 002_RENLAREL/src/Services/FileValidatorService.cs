using Microsoft.AspNetCore.Http;

namespace RENLAREL.Services;

/// <summary>
/// Checks uploaded files against allowed extensions (e.g. ".json") and a size limit.
/// </summary>
public class FileValidatorService : IFileValidatorService
{
    public bool ValidateFileExtension(IFormFile file, IReadOnlyCollection<string> allowedExtensions)
    {
        if (file == null || allowedExtensions == null)
        {
            return false;
        }

        var extension = Path.GetExtension(file.FileName);

        return allowedExtensions.Any(e => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase));
    }

    public bool ValidateFileSize(IFormFile file, long maxFileSizeInBytes)
    {
        return file != null && file.Length > 0 && file.Length <= maxFileSizeInBytes;
    }

    public bool ValidateFile(IFormFile file, IReadOnlyCollection<string> allowedExtensions, long maxFileSizeInBytes)
    {
        return ValidateFileExtension(file, allowedExtensions) && ValidateFileSize(file, maxFileSizeInBytes);
    }
}
