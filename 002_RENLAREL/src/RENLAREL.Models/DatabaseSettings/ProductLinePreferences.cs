namespace RENLAREL.Models.DatabaseSettings;

/// <summary>
/// Which functions the product line view offers.
/// </summary>
public class ProductLinePreferences
{
    public bool Comment { get; set; } = true;
    public bool Hyperlink { get; set; } = true;
    public bool Save { get; set; } = true;
    public bool AddProduct { get; set; } = true;
    public bool CopyProduct { get; set; } = true;
    public bool DeleteProduct { get; set; } = true;
    public bool ExportProduct { get; set; } = true;
    public bool Actions { get; set; } = true;
    public bool FlexAction { get; set; } = true;
    public bool FlexDrill { get; set; } = true;
    public bool FlexSearch { get; set; } = true;
    public bool MoveProduct { get; set; } = true;
    public bool ResetLayout { get; set; } = true;
    public bool SaveLayout { get; set; } = true;
    public bool LoadLayout { get; set; } = true;
    public bool SendLayout { get; set; } = true;
    public bool DeleteLayout { get; set; } = true;
    public bool SendTemplate { get; set; } = true;
    public bool CancelDataChanges { get; set; } = true;
    public bool EditProductFiles { get; set; } = true;
    public bool FillToEnd { get; set; } = true;
    public bool EditProperties { get; set; } = true;
}
