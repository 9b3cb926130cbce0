namespace RENLAREL.Models;

/// <summary>
/// A column of an action's result list.
/// </summary>
public class LayoutOption
{
    public string FieldName { get; set; }
    public string DataType { get; set; }
    public string DataFormat { get; set; }
    public string Alignment { get; set; }
    public string Width { get; set; }
}
