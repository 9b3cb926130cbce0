/*
 * Extends IDataReader with async, cancellable advancing to the next row and the next result set,
 * plus HasRows as a method rather than a property.
 */
namespace RENLAREL.Services;

using System.Data;
using System.Threading;
using System.Threading.Tasks;

public interface IDataReaderAsync : IDataReader
{
    Task<bool> ReadAsync(CancellationToken cancellationToken = default);

    Task<bool> NextResultAsync(CancellationToken cancellationToken = default);

    bool HasRows();
}
