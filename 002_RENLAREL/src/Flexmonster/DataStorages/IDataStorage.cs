using RENLAREL.Flexmonster.Parsers;

namespace RENLAREL.Flexmonster.DataStorages;

/// <summary>
/// Keeps the rows of pivot data sources so that repeated pivot requests don't read them again.
/// </summary>
public interface IDataStorage
{
    Task<IReadOnlyCollection<IDictionary<string, object>>> GetOrAdd(string index, IParser parser);
}
