namespace RENLAREL.Models.ImportExport;

/// <summary>
/// Format of an exported object: JSON, or a SQL script for SQL Server (passed as OutputForSqlServer).
/// </summary>
public enum ExportObjectFileTypes
{
    JSON = 0,
    SQL = 1
}
