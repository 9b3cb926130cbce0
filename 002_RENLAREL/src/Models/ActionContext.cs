namespace RENLAREL.Models;

/// <summary>
/// Where an action is called from (area, level and the planning objects in focus). Action conditions are evaluated
/// against its properties (see <c>ActionFilterService</c>).
/// </summary>
public class ActionContext
{
    public string Area { get; set; }
    public string Level { get; set; }
    public string Username { get; set; }
    public string CurrentValue { get; set; }
    public string SearchString { get; set; }
    public string FactoryID { get; set; }
    public string FactoryName { get; set; }
    public string ProductLineID { get; set; }
    public string ProductLineName { get; set; }
    public string ProductID { get; set; }
    public string ProductName { get; set; }
    public string Template { get; set; }
    public string ValueSeriesID { get; set; }
    public string ValueSeriesName { get; set; }
    public string TimeID { get; set; }
    public string GlobalAttributeName { get; set; }
    public string GlobalAttributeNumber { get; set; }
    public string GlobalAttribute1 { get; set; }
    public string GlobalAttribute2 { get; set; }
    public string GlobalAttribute3 { get; set; }
    public string GlobalAttribute4 { get; set; }
    public string GlobalAttribute5 { get; set; }
    public string GlobalAttribute6 { get; set; }
    public string GlobalAttribute7 { get; set; }
    public string GlobalAttribute8 { get; set; }
    public string GlobalAttribute9 { get; set; }
    public string GlobalAttribute10 { get; set; }
    public string GlobalAttribute11 { get; set; }
    public string GlobalAttribute12 { get; set; }
    public string GlobalAttribute13 { get; set; }
    public string GlobalAttribute14 { get; set; }
    public string GlobalAttribute15 { get; set; }
    public string GlobalAttribute16 { get; set; }
    public string GlobalAttribute17 { get; set; }
    public string GlobalAttribute18 { get; set; }
    public string GlobalAttribute19 { get; set; }
    public string GlobalAttribute20 { get; set; }
    public string GlobalAttribute21 { get; set; }
    public string GlobalAttribute22 { get; set; }
    public string GlobalAttribute23 { get; set; }
    public string GlobalAttribute24 { get; set; }
    public string GlobalAttribute25 { get; set; }
}
