namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// A value of a product data table (sx_pf_GET_ProductDataTableValues).
/// </summary>
public class ValueModel
{
    public string FactoryID { get; set; }
    public string ProductLineID { get; set; }
    public string ProductID { get; set; }
    public string ValueSeriesID { get; set; }
    public long TimeID { get; set; }

    /// <summary>
    /// Numeric value (unscaled).
    /// </summary>
    public object ValueInt { get; set; }
    public string ValueText { get; set; }
    public string ValueFormula { get; set; }
    public string ValueComment { get; set; }
}
