/*
 * Declares two path checks: whether a path exists, and whether it starts with a given prefix.
 */
namespace RENLAREL.Services;

public interface IFileSystemService
{
    public bool FilePathExists(string filePath);
    public bool FilePathStartsWith(string filePath, string startsWith);
}
