using Microsoft.AspNetCore.Http;
using RENLAREL.Models;
using RENLAREL.Models.DatabaseSettings;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace RENLAREL.Services
{
	/// <summary>
	/// Users of a cluster and their rights, kept in the cluster and read through its stored procedures
	/// (the connector passes the current user as @Username). A database administrator may do everything in the cluster,
	/// a cluster writer may read and write every planning object; other users have rights per factory or product line.
	/// </summary>
	public class UserService : IUserService
	{
		/// <summary>
		/// Well-known SID of the local Administrators group (a Windows user's group claim).
		/// </summary>
		public const string AdministratorsGroupSid = "S-1-5-32-544";

		/// <summary>
		/// Role of an application administrator signed in through the sign-in service.
		/// </summary>
		public const string ApplicationAdministratorRole = "ApplicationAdministrator";

		private const string ReadRight = "Read";
		private const string WriteRight = "Write";

		private readonly IClusterConnector _clusterConnector;
		private readonly IHttpContextAccessor _httpContextAccessor;

		public UserService(IClusterConnector clusterConnector, IHttpContextAccessor httpContextAccessor)
		{
			_clusterConnector = clusterConnector;
			_httpContextAccessor = httpContextAccessor;
		}

		public async Task<GetStoredProcedureResult<IReadOnlyCollection<User>>> GetUsers(ConnectionCredentials connectionCredentials)
		{
			return await _clusterConnector.GetCollection<User>(connectionCredentials, "system.spGET_Users", new { });
		}

		/// <summary>
		/// The current user administers the application: a member of the local Administrators group (Windows sign-in)
		/// or a user with the <see cref="ApplicationAdministratorRole"/> role.
		/// </summary>
		public bool IsApplicationAdmin()
		{
			var user = _httpContextAccessor.HttpContext?.User;
			if (user?.Identity?.IsAuthenticated != true)
			{
				return false;
			}

			return user.HasClaim(ClaimTypes.GroupSid, AdministratorsGroupSid) || user.IsInRole(ApplicationAdministratorRole);
		}

		public async Task<bool> IsDatabaseAdmin(ConnectionCredentials connectionCredentials)
		{
			return (await GetUserAccessRights(connectionCredentials)).IsDatabaseAdmin;
		}

		public async Task<UserAccessRights> GetUserAccessRights(ConnectionCredentials connectionCredentials)
		{
			var result = await _clusterConnector.Get<UserAccessRights>(connectionCredentials, "system.spGET_UserAccessRights", new { });
			var accessRights = result?.Data ?? new UserAccessRights();
			accessRights.IntegrationRights ??= string.Empty;

			return accessRights;
		}

		public async Task<ExecuteSqlCommandResult> UpdateUser(ConnectionCredentials connectionCredentials, User user)
		{
			ArgumentNullException.ThrowIfNull(user);

			return await _clusterConnector.ExecuteAsync(connectionCredentials, "system.spPOST_User",
				new { TargetUsername = user.UserName, user.FullName, user.Email, IntegrationRights = user.IntegrationRights ?? string.Empty, user.IsClusterWriter });
		}

		public async Task<bool> UserExists(ConnectionCredentials connectionCredentials, string username)
		{
			if (string.IsNullOrEmpty(username))
			{
				return false;
			}

			var users = (await GetUsers(connectionCredentials))?.Data ?? Array.Empty<User>();

			return users.Any(user => string.Equals(user.UserName, username, StringComparison.OrdinalIgnoreCase));
		}

		public async Task<bool> HasRightsToPlanning(ConnectionCredentials connectionCredentials)
		{
			if (await HasClusterWriteRight(connectionCredentials))
			{
				return true;
			}

			var rights = (await GetUserRightInformationToPlanningObjects(connectionCredentials, null))?.Data;

			return rights?.Any(right => IsRight(right.UserRight, ReadRight) || IsRight(right.UserRight, WriteRight)) == true;
		}

		public Task<bool> HasReadRightsToPlanningObject(ConnectionCredentials connectionCredentials, PlanningContext planningContext)
		{
			return HasRightToPlanningObject(connectionCredentials, planningContext, ReadRight, WriteRight);
		}

		public Task<bool> HasWriteRightsToPlanningObject(ConnectionCredentials connectionCredentials, PlanningContext planningContext)
		{
			return HasRightToPlanningObject(connectionCredentials, planningContext, WriteRight);
		}

		/// <summary>
		/// The current user's rights on the factories and product lines of the planning context (all of them without a context).
		/// </summary>
		public async Task<GetStoredProcedureResult<IReadOnlyCollection<UserRightInformation>>> GetUserRightInformationToPlanningObjects(
			ConnectionCredentials connectionCredentials, PlanningContext planningContext)
		{
			return await _clusterConnector.GetCollection<UserRightInformation>(connectionCredentials, "system.spGET_UserRightInformation",
				new { FactoryID = planningContext?.Factory ?? string.Empty, ProductLineID = planningContext?.ProductLine ?? string.Empty });
		}

		/// <summary>
		/// The user's integration right (DESIGNER or EXECUTOR); a database administrator is a designer.
		/// </summary>
		public async Task<string> GetIntegrationRights(ConnectionCredentials connectionCredentials)
		{
			var accessRights = await GetUserAccessRights(connectionCredentials);

			return accessRights.IsDatabaseAdmin ? UserIntegrationRights.DESIGNER.ToString() : accessRights.IntegrationRights;
		}

		public async Task<bool> HasRightsToIntegration(ConnectionCredentials connectionCredentials)
		{
			var integrationRights = await GetIntegrationRights(connectionCredentials);

			return Enum.GetNames<UserIntegrationRights>().Any(right => IsRight(integrationRights, right));
		}

		public async Task<bool> HasDesignerRightToIntegration(ConnectionCredentials connectionCredentials)
		{
			return IsRight(await GetIntegrationRights(connectionCredentials), UserIntegrationRights.DESIGNER.ToString());
		}

		public async Task<ExecuteSqlCommandResult> CopyUser(ConnectionCredentials connectionCredentials, CopyModel copyModel)
		{
			ArgumentNullException.ThrowIfNull(copyModel);

			return await _clusterConnector.ExecuteAsync(connectionCredentials, "system.spCOPY_User",
				new { SourceItemId = copyModel.SourceItemId ?? string.Empty, TargetItemId = copyModel.TargetItemId ?? string.Empty });
		}

		public async IAsyncEnumerable<ExecuteSqlCommandResult> UpdateUsers(ConnectionCredentials connectionCredentials, IEnumerable<User> users)
		{
			foreach (var user in users ?? Enumerable.Empty<User>())
			{
				yield return await UpdateUser(connectionCredentials, user);
			}
		}

		public async IAsyncEnumerable<ExecuteSqlCommandResult> DeleteUsers(ConnectionCredentials connectionCredentials, IEnumerable<User> users)
		{
			foreach (var user in users ?? Enumerable.Empty<User>())
			{
				yield return await _clusterConnector.ExecuteAsync(connectionCredentials, "system.spDELETE_User", new { TargetUsername = user.UserName });
			}
		}

		public async Task<IReadOnlyCollection<UserRight>> GetUserRights(ConnectionCredentials connectionCredentials, string username)
		{
			var result = await _clusterConnector.GetCollection<UserRight>(connectionCredentials, "system.spGET_UserRights", new { TargetUsername = username ?? string.Empty });

			return result?.Data ?? Array.Empty<UserRight>();
		}

		public async IAsyncEnumerable<ExecuteSqlCommandResult> UpdateUserRights(ConnectionCredentials connectionCredentials, IEnumerable<UserRight> changedUserRights)
		{
			foreach (var right in changedUserRights ?? Enumerable.Empty<UserRight>())
			{
				yield return await _clusterConnector.ExecuteAsync(connectionCredentials, "system.spPOST_UserRight",
					new { TargetUsername = right.UserName, FactoryID = right.FactoryID ?? string.Empty, ProductLineID = right.ProductLineID ?? string.Empty, Right = right.Right ?? string.Empty });
			}
		}

		public async Task<bool> HasClusterWriteRight(ConnectionCredentials connectionCredentials)
		{
			var accessRights = await GetUserAccessRights(connectionCredentials);

			return accessRights.IsDatabaseAdmin || accessRights.HasClusterWriteRight;
		}

		/// <summary>
		/// Database administrators and cluster writers may do everything; on the cluster level nothing less will do.
		/// Otherwise a right on the whole factory of the context counts, or a right on the context's product line.
		/// </summary>
		private async Task<bool> HasRightToPlanningObject(ConnectionCredentials connectionCredentials, PlanningContext planningContext, params string[] acceptedRights)
		{
			if (await HasClusterWriteRight(connectionCredentials))
			{
				return true;
			}

			if (string.IsNullOrEmpty(planningContext?.Factory))
			{
				return false;
			}

			var rights = (await GetUserRightInformationToPlanningObjects(connectionCredentials, planningContext))?.Data ?? Array.Empty<UserRightInformation>();

			return rights.Any(right =>
				string.Equals(right.FactoryID, planningContext.Factory, StringComparison.OrdinalIgnoreCase)
				&& (string.IsNullOrEmpty(right.ProductLineID) || string.Equals(right.ProductLineID, planningContext.ProductLine, StringComparison.OrdinalIgnoreCase))
				&& acceptedRights.Any(accepted => IsRight(right.UserRight, accepted)));
		}

		private static bool IsRight(string right, string expected)
		{
			return string.Equals(right?.Trim(), expected, StringComparison.OrdinalIgnoreCase);
		}
	}
}
