namespace RENLAREL.Models.Planning;

/// <summary>
/// A saved layout of a tab (planning.spGET_TabLayouts).
/// </summary>
public class TabLayout
{
    public string LayoutID { get; set; }
    public string LayoutName { get; set; }
    public string LayoutJSON { get; set; }
    public string LayoutOwner { get; set; }
    public int OrderIndex { get; set; }

    /// <summary>
    /// 1 for a layout that all users see, 0 for a private one.
    /// </summary>
    public int IsPublicLayout { get; set; }
}
