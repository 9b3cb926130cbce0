namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// Which borders a data cell gets.
/// </summary>
public class CellBorders
{
    public bool BorderTop { get; set; }
    public bool BorderBottom { get; set; }
    public bool BorderLeft { get; set; }
    public bool BorderRight { get; set; }
}
