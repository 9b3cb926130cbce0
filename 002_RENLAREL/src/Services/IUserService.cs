/*
 * Declares user administration and rights checks per database connection. Users can be listed,
 * updated, copied and checked for existence. Users can also be updated or deleted in batches, and
 * the command results come back as an IAsyncEnumerable. User rights can be read per username and
 * updated in batches the same way. The remaining members answer admin, planning, integration and
 * cluster-write rights questions, and report integration rights as a string.
 */
using RENLAREL.Models;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Users;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENLAREL.Services
{
	public interface IUserService
	{
		Task<GetStoredProcedureResult<IReadOnlyCollection<User>>> GetUsers(ConnectionCredentials connectionCredentials);
		/// <summary>
		/// Unlike the database admin check, this takes no connection and is synchronous.
		/// </summary>
		bool IsApplicationAdmin();
		Task<bool> IsDatabaseAdmin(ConnectionCredentials connectionCredentials);
		Task<UserAccessRights> GetUserAccessRights(ConnectionCredentials connectionCredentials);
		Task<ExecuteSqlCommandResult> UpdateUser(ConnectionCredentials connectionCredentials, User user);
		Task<bool> UserExists(ConnectionCredentials connectionCredentials, string username);
		Task<bool> HasRightsToPlanning(ConnectionCredentials connectionCredentials);
		Task<bool> HasReadRightsToPlanningObject(ConnectionCredentials connectionCredentials,
			PlanningContext planningContext);
		Task<bool> HasWriteRightsToPlanningObject(ConnectionCredentials connectionCredentials,
			PlanningContext planningContext);
		/// <summary>
		/// The read and write checks above return bools, whereas this returns the detailed rights
		/// rows for a planning context.
		/// </summary>
		Task<GetStoredProcedureResult<IReadOnlyCollection<UserRightInformation>>> GetUserRightInformationToPlanningObjects(
			ConnectionCredentials connectionCredentials, PlanningContext planningContext);
		Task<string> GetIntegrationRights(ConnectionCredentials connectionCredentials);
		Task<bool> HasRightsToIntegration(ConnectionCredentials connectionCredentials);
		Task<bool> HasDesignerRightToIntegration(ConnectionCredentials connectionCredentials);
		Task<ExecuteSqlCommandResult> CopyUser(ConnectionCredentials connectionCredentials, RENLAREL.Models.DatabaseSettings.CopyModel copyModel);
		IAsyncEnumerable<ExecuteSqlCommandResult> UpdateUsers(ConnectionCredentials connectionCredentials,
			IEnumerable<User> users);
		IAsyncEnumerable<ExecuteSqlCommandResult> DeleteUsers(ConnectionCredentials connectionCredentials,
			IEnumerable<User> users);
		Task<IReadOnlyCollection<UserRight>> GetUserRights(ConnectionCredentials connectionCredentials,
			string username);
		IAsyncEnumerable<ExecuteSqlCommandResult> UpdateUserRights(ConnectionCredentials connectionCredentials,
			IEnumerable<UserRight> changedUserRights);
		Task<bool> HasClusterWriteRight(ConnectionCredentials connectionCredentials);
	}
}
