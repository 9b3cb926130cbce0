namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// A value series (row or column) of a product (sx_pf_GET_ValueSeries).
/// </summary>
public class ValueSeries
{
    public string FactoryID { get; set; }
    public string ProductLineID { get; set; }
    public string ProductID { get; set; }
    public string ValueSeriesID { get; set; }
    public int ValueSeriesNo { get; set; }
    public string NameShort { get; set; }
    public string NameLong { get; set; }
    public string CommentUser { get; set; }
    public string CommentDev { get; set; }
    public string ImageName { get; set; }

    /// <summary>
    /// 1 for numeric values, 0 for text.
    /// </summary>
    public int IsNumeric { get; set; }

    /// <summary>
    /// 0 hides the value series.
    /// </summary>
    public int VisibilityLevel { get; set; }
    public string ValueSource { get; set; }
    public string ValueListID { get; set; }
    public string ValueFormatID { get; set; }
    public string Unit { get; set; }
    public int Scale { get; set; }
    public string Effect { get; set; }
    public string EffectParameter { get; set; }
    public int AllowZero { get; set; }
}
