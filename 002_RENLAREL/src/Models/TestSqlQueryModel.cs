using RENLAREL.Models.Integration;

namespace RENLAREL.Models;

/// <summary>
/// A query to try against a data source: only the first <see cref="TopRows"/> rows are read.
/// </summary>
public class TestSqlQueryModel
{
    /// <summary>The SQL text to run.</summary>
    public string SqlQuery { get; set; }

    /// <summary>How many rows to read at most.</summary>
    public int TopRows { get; set; }

    /// <summary>Command timeout in seconds.</summary>
    public int CommandTimeout { get; set; }

    /// <summary>Columns added to every row read (e.g. data source key, company).</summary>
    public CustomColumns CustomColumns { get; set; }
}
