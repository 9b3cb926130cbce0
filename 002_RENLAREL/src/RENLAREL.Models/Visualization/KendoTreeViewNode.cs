namespace RENLAREL.Models.Visualization;

/// <summary>
/// A node of a Kendo UI tree view and its child nodes.
/// </summary>
public class KendoTreeViewNode<T>
{
    public string Id { get; set; }
    public string Text { get; set; }
    public bool HasChildren { get; set; }
    public bool Expanded { get; set; }
    public string DataUrlField { get; set; }
    public string DataImageUrlField { get; set; }
    public IEnumerable<T> Items { get; set; } = Enumerable.Empty<T>();
}
