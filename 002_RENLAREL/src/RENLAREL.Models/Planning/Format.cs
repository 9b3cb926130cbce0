namespace RENLAREL.Models.Planning;

/// <summary>
/// A cell format (sx_pf_GET_Formats).
/// </summary>
public class Format
{
    public string FormatID { get; set; }
    public string FontColor { get; set; }
    public string BackgroundColor { get; set; }
    public string ValueFormat { get; set; }
    public string AlignmentHorizontal { get; set; }
    public string AlignmentVertical { get; set; }

    /// <summary>
    /// 1 = on, 0 = off, -1 = not set.
    /// </summary>
    public int Bold { get; set; }
    public int Italic { get; set; }
    public int TextUnderlined { get; set; }

    /// <summary>
    /// 1 draws a border to the next / previous row or column.
    /// </summary>
    public int BorderToNext { get; set; }
    public int BorderToPrevious { get; set; }
}
