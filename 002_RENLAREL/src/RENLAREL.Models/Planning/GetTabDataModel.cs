namespace RENLAREL.Models.Planning;

/// <summary>
/// Which data a tab shows: its data source or SQL command, for a planning object and parameters.
/// </summary>
public class GetTabDataModel
{
    public string Factory { get; set; }
    public string ProductLine { get; set; }
    public string Product { get; set; }
    public string TabID { get; set; }
    public string Datasource { get; set; }
    public string SQLCommand { get; set; }
    public string ParameterJSON { get; set; }
}
