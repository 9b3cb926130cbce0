namespace RENLAREL.Models.Connectors;

/// <summary>
/// The values the placeholders of a tried connector query get.
/// </summary>
public class TestConnectorQueryParameters
{
    public string DataSourceID { get; set; }
    public string Company { get; set; }
    public string PeriodYearStart { get; set; }
    public string PeriodMonthStart { get; set; }
    public string PeriodYearEnd { get; set; }
    public string PeriodMonthEnd { get; set; }
}
