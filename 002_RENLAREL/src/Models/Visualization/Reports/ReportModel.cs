/*
 * Report record with identifiers, name, description and an optional layout held as raw bytes.
 */
namespace RENLAREL.Models.Visualization.Reports;
public class ReportModel
{
    public int ReportKey { get; set; }

    public string ReportID { get; set; }

    public string ReportName { get; set; }

    public string ReportDescription { get; set; }

    public byte[]? LayoutDefinition { get; set; }
}
