/*
 * Declares checks on an uploaded IFormFile against allowed extensions, a maximum size in bytes, or
 * both in one call.
 */
using Microsoft.AspNetCore.Http;

namespace RENLAREL.Services;

public interface IFileValidatorService
{
    bool ValidateFileExtension(IFormFile file, IReadOnlyCollection<string> allowedExtensions);
    bool ValidateFileSize(IFormFile file, long maxFileSizeInBytes);
    bool ValidateFile(IFormFile file, IReadOnlyCollection<string> allowedExtensions, long maxFileSizeInBytes);
}
