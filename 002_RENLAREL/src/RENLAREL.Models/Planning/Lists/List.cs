namespace RENLAREL.Models.Planning.Lists;

/// <summary>
/// A list of values (sx_pf_GET_Lists).
/// </summary>
public class List
{
    public string ListID { get; set; }
    public string Description { get; set; }

    /// <summary>
    /// Data type of the list values, e.g. "String" or "Number".
    /// </summary>
    public string Datentyp { get; set; }
}
