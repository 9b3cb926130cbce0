namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// Data validation of a cell (Kendo UI spreadsheet validation).
/// </summary>
public class CellValidation
{
    public string DataType { get; set; }
    public string ComparerType { get; set; }
    public string Type { get; set; }
    public string From { get; set; }
    public string To { get; set; }
    public bool ShowButton { get; set; }
    public bool AllowNulls { get; set; }

    public CellValidation(string dataType, bool showButton, string comparerType, bool allowNulls, string type, string from, string to)
    {
        this.DataType = dataType;
        this.ShowButton = showButton;
        this.ComparerType = comparerType;
        this.AllowNulls = allowNulls;
        this.Type = type;
        this.From = from;
        this.To = to;
    }
}
