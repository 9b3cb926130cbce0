namespace RENLAREL.Models.Planning;

/// <summary>
/// A folder to create among the files of a planning object.
/// </summary>
public class DirectoryModel
{
    public string Name { get; set; }
}
