/*
 * One licence information row: a row key, customer, server, service and database identifiers, a
 * timestamp, and a single property name/value pair.
 */
namespace RENLAREL.DTOs;

#pragma warning disable CS1591
public class LicenceInformationDto
{
    public int RowKey { get; set; }
    public string CustomerID { get; set; }
    public string WindowsServerName { get; set; }
    public string ServiceName { get; set; }
    public string DatabaseServerID { get; set; }
    public string DatabaseID { get; set; }
    public DateTime Timestamp { get; set; }
    public string PropertyName { get; set; }
    public string PropertyValue { get; set; }
}
