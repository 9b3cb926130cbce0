namespace RENLAREL.Models.DatabaseSettings;

/// <summary>
/// Which functions the product data table offers.
/// </summary>
public class ProductPreferences
{
    public bool Add { get; set; } = true;
    public bool Comment { get; set; } = true;
    public bool Distribute { get; set; } = true;
    public bool Divide { get; set; } = true;
    public bool DesignMode { get; set; } = true;
    public bool Fill { get; set; } = true;
    public bool Hyperlink { get; set; } = true;
    public bool Multiply { get; set; } = true;
    public bool Save { get; set; } = true;
    public bool Substract { get; set; } = true;
    public bool Actions { get; set; } = true;
    public bool FlexAction { get; set; } = true;
    public bool FlexDrill { get; set; } = true;
    public bool FlexSearch { get; set; } = true;
    public bool FormulaBar { get; set; } = true;
    public bool InputHelper { get; set; } = true;
    public bool ShowStatements { get; set; } = true;
    public bool DeleteValueSeries { get; set; } = true;
    public bool DistributeWithRatio { get; set; } = true;
    public bool EditValueSeries { get; set; } = true;
    public bool SearchAndReplace { get; set; } = true;
    public bool ExportToExcel { get; set; } = true;
    public bool InsertValueSeries { get; set; } = true;
    public bool MoveValueSeries { get; set; } = true;
    public bool DeleteTimeID { get; set; } = true;
    public bool EditTimeID { get; set; } = true;
    public bool InsertTimeID { get; set; } = true;
    public bool EditProductFiles { get; set; } = true;
    public bool EditComment { get; set; } = true;
    public bool FillToTheEnd { get; set; } = true;
}
