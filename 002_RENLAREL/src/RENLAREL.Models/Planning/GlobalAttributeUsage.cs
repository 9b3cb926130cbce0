namespace RENLAREL.Models.Planning;

/// <summary>
/// Where a global attribute is used (sx_pf_GET_Info_AllGlobalAttributeUsage).
/// </summary>
public class GlobalAttributeUsage
{
    public string FactoryID { get; set; }
    public string ProductLineID { get; set; }
    public string GlobalAttribute { get; set; }
    public string GlobalAttributeSource { get; set; }
    public string GlobalAttributeAlias { get; set; }
}
