namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// A product data table as a Kendo UI spreadsheet, with what the client needs to edit it.
/// </summary>
public class Spreadsheet
{
    public Sheet Sheet { get; set; }
    public int BaseRowCount { get; set; }
    public int BaseColCount { get; set; }
    public int Scroll { get; set; }
    public (int,int) HiddenRowsRange { get; set; }
    public (int,int) HiddenColumnsRange { get; set; }
    public List<int> HiddenRows { get; set; } = new();
    public List<int> HiddenColumns { get; set; } = new();
    public List<PDTCellComment> CellComments { get; set; } = new();
    public bool ValueSeriesHidden { get; set; }
    public bool GridLinesHidden { get; set; }
    public bool AutoScroll { get; set; }
    public bool IsHorizontal { get; set; }
    public Product Product { get; set; }
    public List<ValueSeries> ValueSeries { get; set; } = new();
    public List<TimeId> TimeIDs { get; set; } = new();
    public Dictionary<string,Format> Formats { get; set; } = new();
    public List<ProductListValueFormat> ProductListValueFormats { get; set; } = new();
    public List<ValueSeriesProductListValue> ValueSeriesProductListValues { get; set; } = new();
    public Dictionary<string,ProductListValue[]> ListValues { get; set; } = new();
}
