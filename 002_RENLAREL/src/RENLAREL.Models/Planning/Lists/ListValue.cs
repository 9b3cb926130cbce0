namespace RENLAREL.Models.Planning.Lists;

/// <summary>
/// A value of a list (sx_pf_GET_ListValues).
/// </summary>
public class ListValue
{
    /// <summary>
    /// Key of the value row.
    /// </summary>
    public int ListValueKey { get; set; }

    public string ListID { get; set; }
    public string Datentyp { get; set; }
    public string ValueText { get; set; }
    public string FormatID { get; set; }
    public long ValueInt { get; set; }
}
