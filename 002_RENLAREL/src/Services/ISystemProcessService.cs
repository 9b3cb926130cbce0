/*
 * Declares running an external process asynchronously with cancellation, returning an int, with a
 * write-only callback for output messages.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RENLAREL.Services
{
	public interface ISystemProcessService
	{
		Func<string, Task> OutputMessageHandler { set; }
		Task<int> RunProcess(string fileName, string arguments, CancellationToken cancellationToken);
	}
}
