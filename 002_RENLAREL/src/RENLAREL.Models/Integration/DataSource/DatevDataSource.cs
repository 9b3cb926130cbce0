namespace RENLAREL.Models.Integration.DataSource;

/// <summary>
/// Connection values of a DATEV (KrExport) data source.
/// </summary>
public class DatevDataSource
{
    public string DataSourceID { get; set; }
    public string SourceType { get; set; }
    public string ConnectionValuesJSON { get; set; }
    public string KrExportPath { get; set; }
    public string DataPath { get; set; }
    public string ExportPath { get; set; }

    /// <summary>
    /// First and last year of the clients to export.
    /// </summary>
    public string DateFrom { get; set; }
    public string DateTo { get; set; }
    public string[] SelectedClientIDs { get; set; }
    public int Concurrency { get; set; } = 1;
    public bool GetMandantenListeManually { get; set; }
}
