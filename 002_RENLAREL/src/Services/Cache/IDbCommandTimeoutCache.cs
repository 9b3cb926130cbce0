/*
 * Declares a cache of command timeouts in minutes, keyed by connection credentials, whose read
 * returns a nullable int.
 */
using RENLAREL.Models;

namespace RENLAREL.Services.Cache
{
	public interface IDbCommandTimeoutCache
	{
		int? Get(ConnectionCredentials connectionCredentials);
		void Set(ConnectionCredentials connectionCredentials, int timeoutInMinutes);
	}
}
