using RENLAREL.Models;
using RENLAREL.Models.Planning;
using System.Threading.Tasks;

namespace RENLAREL.Services.Cache
{
	/// <summary>
	/// Cache for gathering some user information.
	/// </summary>
	public interface IUserRightsCache
	{
		/// <summary>
		/// Indicates whether the currently logged in user is an application admin or not.
		/// </summary>
		/// <returns><code>true</code> in case the user is, else <code>false</code></returns>
		bool IsApplicationAdmin();

		/// <summary>
		/// Indicates whether the currently logged in user is a database admin or not.
		/// </summary>
		/// <param name="connectionCredentials">The server and database name</param>
		/// <returns><code>true</code> in case the user is, else <code>false</code></returns>
		Task<bool> IsDatabaseAdmin(ConnectionCredentials connectionCredentials);

		/// <summary>
		/// Indicates whether the given user exists or not.
		/// </summary>
		/// <param name="connectionCredentials">The server and database name</param>
		/// <param name="username">The username to check</param>
		/// <returns><code>true</code> in case the user exists, else <code>false</code></returns>
		Task<bool> UserExists(ConnectionCredentials connectionCredentials, string username);

		/// <summary>
		/// Indicates whether the currently logged in user has read rights to the given content.
		/// </summary>
		/// <param name="connectionCredentials">The server and database name</param>
		/// <param name="planningContext">The current planning context</param>
		/// <returns><code>true</code> in case the user has read rights to the content, else <code>false</code></returns>
		Task<bool> HasReadRightsToPlanningObject(ConnectionCredentials connectionCredentials,
			PlanningContext planningContext);

		/// <summary>
		/// Indicates whether the currently logged in user has write rights to the given content.
		/// </summary>
		/// <param name="connectionCredentials">The server and database name</param>
		/// <param name="planningContext">The current planning context</param>
		/// <returns><code>true</code> in case the user has write rights to the content, else <code>false</code></returns>
		Task<bool> HasWriteRightsToPlanningObject(ConnectionCredentials connectionCredentials,
			PlanningContext planningContext);

		/// <summary>
		/// This has the same signature as IUserService.GetIntegrationRights. Unlike the members
		/// above, it carries no documentation of its result format.
		/// </summary>
		Task<string> GetIntegrationRights(ConnectionCredentials connectionCredentials);

		/// <summary>
		/// Empties the whole cache.
		/// </summary>
		void InvalidateAll();
	}
}
