namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// A column of a sheet.
/// </summary>
public class Column
{
    public int Width { get; set; }
}
