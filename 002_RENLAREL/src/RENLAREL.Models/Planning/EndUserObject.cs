namespace RENLAREL.Models.Planning;

/// <summary>
/// A database object that can be the data source of a tab (planning.spGET_EnduserObjects).
/// </summary>
public class EndUserObject
{
    public string ObjectName { get; set; }
    public string ObjectType { get; set; }
    public string Description { get; set; }
}
