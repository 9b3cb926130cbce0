namespace RENLAREL.Models;

/// <summary>
/// A column of a table: name and .NET type.
/// </summary>
public class SqlTableColumnInfo
{
    public string Name { get; set; }
    public Type DataType { get; set; }
}
