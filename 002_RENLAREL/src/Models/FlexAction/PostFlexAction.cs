namespace RENLAREL.Models.FlexAction;

/// <summary>
/// Where a flex action is called from (planning object, value series, time and page), and the parameter the flex action is posted with.
/// </summary>
public class PostFlexAction
{
    public string FactoryID { get; set; }
    public string ProductLineID { get; set; }
    public string ProductID { get; set; }
    public string ValueSeriesID { get; set; }
    public string TimeID { get; set; }
    public string GlobalAttributeNumber { get; set; }
    public string PageType { get; set; }
    public string FlexParameter { get; set; }
}
