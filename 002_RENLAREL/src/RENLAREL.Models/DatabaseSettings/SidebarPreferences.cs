namespace RENLAREL.Models.DatabaseSettings;

/// <summary>
/// Which functions the planning sidebar offers.
/// </summary>
public class SidebarPreferences
{
    public bool TreeViewDragAndDrop { get; set; } = true;
    public bool ShowExistingDocumentsIcon { get; set; } = true;
    public bool Export { get; set; } = true;
    public bool ExportWithReadRights { get; set; } = true;
    public bool Import { get; set; } = true;
    public bool AddFactory { get; set; } = true;
    public bool AddProduct { get; set; } = true;
    public bool CopyFactory { get; set; } = true;
    public bool CopyProduct { get; set; } = true;
    public bool DeleteFactory { get; set; } = true;
    public bool DeleteProduct { get; set; } = true;
    public bool EditProperties { get; set; } = true;
    public bool MoveFactory { get; set; } = true;
    public bool MoveProduct { get; set; } = true;
    public bool SendTemplate { get; set; } = true;
    public bool AddProductLine { get; set; } = true;
    public bool CopyProductLine { get; set; } = true;
    public bool DeleteProductLine { get; set; } = true;
    public bool MoveProductLine { get; set; } = true;
    public bool EditGlobalAttributes { get; set; } = true;
    public bool EditProductFiles { get; set; } = true;
    public bool Powerload { get; set; } = true;
    public bool Actions { get; set; } = true;
    public bool FlexAction { get; set; } = true;
}
