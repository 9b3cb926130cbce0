namespace RENLAREL.Flexmonster.Parsers;

/// <summary>
/// Reads the rows of a Flexmonster pivot data source.
/// </summary>
public interface IParser
{
    /// <summary>
    /// Rows (column name to value) of the data source named <paramref name="index"/>.
    /// </summary>
    Task<IReadOnlyCollection<IDictionary<string, object>>> Parse(string index);
}
