namespace RENLAREL.Models.Integration;

/// <summary>
/// A SQL script to run for a file import step (e.g. to create its target table).
/// </summary>
public class ExecuteSqlScriptModel
{
    public string SqlQuery { get; set; }
}
