namespace RENLAREL.Services;

/// <summary>
/// Checks of paths on the local file system.
/// </summary>
public class FileSystemService : IFileSystemService
{
    public bool FilePathExists(string filePath)
    {
        return !string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath);
    }

    /// <summary>
    /// Whether the full path of the file lies under the given path (after resolving "..").
    /// </summary>
    public bool FilePathStartsWith(string filePath, string startsWith)
    {
        if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(startsWith))
        {
            return false;
        }

        return Path.GetFullPath(filePath).StartsWith(Path.GetFullPath(startsWith), StringComparison.OrdinalIgnoreCase);
    }
}
