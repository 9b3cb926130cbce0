/*
 * Declares an asynchronous bulk copy driven by a BulkCopyModel, which can be cancelled through the
 * token and returns an integer result.
 */
using RENLAREL.Models;
using System.Threading.Tasks;
using System.Threading;

namespace RENLAREL.Services.Integration.BulkLoad
{
    public interface ISqlBulkCopyExecutor
    {
        Task<int> ExecuteBulkCopy(BulkCopyModel bulkCopyModel, CancellationToken cancellationToken);
    }
}
