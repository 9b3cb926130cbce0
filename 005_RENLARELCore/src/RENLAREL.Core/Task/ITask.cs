/*
 * A disposable async unit of work that reports a Status.
 */
namespace RENLAREL.Core.Task;

using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RENLAREL.Core.Data;

public interface ITask : IDisposable
{
    Task<Status> ExecuteAsync(ILogger logger);
}
