namespace RENLAREL.Models.Integration.FileExplorer;

/// <summary>
/// A file or folder as listed by the file explorer.
/// </summary>
public class FileMetadata
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Extension { get; set; }
    public string ModifiedBy { get; set; }
    public bool IsDirectory { get; set; }
    public bool HasSubDirectories { get; set; }
    public long Size { get; set; }
    public DateTime DateModified { get; set; }
    public FileMetadata[] Items { get; set; } = Array.Empty<FileMetadata>();

    /// <summary>
    /// Text content of a file, when read.
    /// </summary>
    public string Content { get; set; }
}
