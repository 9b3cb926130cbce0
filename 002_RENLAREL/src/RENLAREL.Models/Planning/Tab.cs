namespace RENLAREL.Models.Planning;

/// <summary>
/// A tab (pivot grid, chart or list) on a planning object (planning.spGET_Tabs).
/// </summary>
public class Tab
{
    public string FactoryID { get; set; }
    public string ProductLineID { get; set; }
    public string ProductID { get; set; }
    public string TabID { get; set; }
    public int OrderIndex { get; set; }
    public string TabName { get; set; }
    public string TabHint { get; set; }
    public string TabText { get; set; }
    public string SQLCommand { get; set; }

    /// <summary>
    /// How the tab presents its data, e.g. "Pivot", "FlexmonsterPivot", "Grid", "Chart".
    /// </summary>
    public string PresentationCODE { get; set; }
    public string Datasource { get; set; }
    public string ParameterJSON { get; set; }
    public int IsVisibleBOOL { get; set; }

    /// <summary>
    /// True when the tab lacks its ID or name or has a negative order index.
    /// </summary>
    public bool HasInvalidProperties => string.IsNullOrWhiteSpace(this.TabID) || string.IsNullOrWhiteSpace(this.TabName) || this.OrderIndex < 0;

    public bool IsPivotTab => string.Equals(this.PresentationCODE, "Pivot", StringComparison.OrdinalIgnoreCase);

    public bool IsFlexmonsterPivotTab => string.Equals(this.PresentationCODE, "FlexmonsterPivot", StringComparison.OrdinalIgnoreCase);
}
