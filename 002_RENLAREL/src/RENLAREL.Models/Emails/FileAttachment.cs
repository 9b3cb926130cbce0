namespace RENLAREL.Models.Emails;

/// <summary>
/// A file to attach to an email.
/// </summary>
public class FileAttachment
{
    public string FileName { get; set; }
    public string FileNameWithoutExtension { get; set; }
    public byte[] FileBody { get; set; }
}
