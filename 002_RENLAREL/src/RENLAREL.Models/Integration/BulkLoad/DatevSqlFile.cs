namespace RENLAREL.Models.Integration.BulkLoad;

/// <summary>
/// A SQL template to read a DATEV KOST (MDB) table into a target table.
/// </summary>
public class DatevSqlFile
{
    public string NameOfScriptFile { get; set; }
    public string TargetTable { get; set; }
    public string Command { get; set; }
    public string DeleteCommand { get; set; }

    /// <summary>
    /// Default values of placeholders.
    /// </summary>
    public Dictionary<string,string> Defaults { get; set; } = new();
}
