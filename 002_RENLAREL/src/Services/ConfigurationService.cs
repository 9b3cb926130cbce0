/*
 * Reads database server settings from the application configuration, tests connections to the
 * databases registered on a server, and writes edited configuration back through writable options.
 * TestConnectionToServerDatabases loops over every registered database and user and calls
 * TestConnectionToDatabase for each pair. That method fills six steps: user info, server
 * reachability, and four results from the stored procedure system.spGET_DBInfo, read through
 * GetDbInfo. GetDatabaseConnectionResult then maps those steps to named fields and merges their
 * error messages. Configuration reads use the snapshot value captured in the constructor.
 */
using RENLAREL.Exceptions;
using RENLAREL.Extensions;
using RENLAREL.Extensions.WritableOptions;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using Microsoft.Extensions.Options;

namespace RENLAREL.Services
{
	public class ConfigurationService : IConfigurationService
	{
		private readonly IMsSqlService _msSqlService;
		private readonly IClusterConnector _clusterConnector;
		private readonly IWritableOptions<AppConfiguration> _writableAppConfiguration;
		private readonly AppConfiguration _appConfiguration;
		/// <summary>
		/// The service account name. It is sent to the connector as the username "SQL", and
		/// GetUserInfo turns "SQL" back into this name for display.
		/// </summary>
		private readonly string RENLARELServiceUser = "RENLARELService";

		public ConfigurationService(
			IMsSqlService msSqlService, IClusterConnector clusterConnector, IOptionsSnapshot<AppConfiguration> appConfiguration,
			IWritableOptions<AppConfiguration> writableAppConfiguration)
		{
			_msSqlService = msSqlService;
			_clusterConnector = clusterConnector;
			// The snapshot value is read once here, and every later read in this instance uses
			// this captured object.
			_appConfiguration = appConfiguration.Value;
			_writableAppConfiguration = writableAppConfiguration;
		}

		public DatabaseServersList GetDatabaseServersList()
		{
			// Copies only Description and OrderIndex for each configured server under the same
			// key, so fields such as the connection string and registered databases are not
			// returned.
			var databaseServersList = new DatabaseServersList(
				_appConfiguration.CoreSettings.DatabaseServers
					.Select(server => new KeyValuePair<string, DatabaseServerBase>(server.Key, new DatabaseServerBase
					{
						Description = server.Value.Description,
						OrderIndex = server.Value.OrderIndex
					})).ToDictionary(kvp => kvp.Key, kvp => kvp.Value));

			return databaseServersList;
		}

		public async IAsyncEnumerable<TestDatabaseConnectionResult> TestConnectionToServerDatabases(string server, DatabaseServer databaseServer,
			IEnumerable<string> users)
		{
			// A null server or a null database list gives an empty sequence, so nothing is
			// yielded.
			var databases = databaseServer?.RegisteredDatabases ?? Array.Empty<DatabaseDefinition>();
			var userList = users.ToList();
			// The check ignores case, so the service user is added at most once. For example,
			// ["alice"] becomes ["alice", "RENLARELService"], which means two tests per database.
			var containsDefaultRENLARELServiceUser = userList.Exists(username => username.Equals(RENLARELServiceUser, StringComparison.OrdinalIgnoreCase));
			if (!containsDefaultRENLARELServiceUser)
			{
				userList.Add(RENLARELServiceUser);
			}

			// Each database and user pair is tested one after another, and each result is yielded
			// as soon as it is ready.
			foreach (var database in databases.Select(db => db.Name))
			{
				foreach (var username in userList)
				{
					var connectionCredentials = new ConnectionCredentials
					{
						ServerName = server,
						ClusterName = database,
						Username = username == RENLARELServiceUser ? "SQL" : username
					};

					var connectionSteps = await TestConnectionToDatabase(connectionCredentials, databaseServer);
					var testResults = GetDatabaseConnectionResult(server, database, username, connectionSteps);

					yield return testResults;
				}
			}
		}

		public async Task<List<TestConnectionStep>> TestConnectionToDatabase(ConnectionCredentials connectionCredentials, DatabaseServer databaseServer)
		{
			ArgumentNullException.ThrowIfNull(connectionCredentials);

			var connectionString = _clusterConnector.GetConnectionString(connectionCredentials, databaseServer);

			// Six placeholder steps that already carry the server and cluster. If the server check
			// fails, steps 2 to 5 stay as these placeholders, still unfinished and unsuccessful.
			var connectionSteps = Enumerable.Range(0, 6).Select(index => new TestConnectionStep
			{
				Server = connectionCredentials.ServerName,
				Cluster = connectionCredentials.ClusterName
			}).ToList();

			connectionSteps[0] = GetUserInfo(connectionCredentials);
			connectionSteps[1] = CheckDatabaseServerConnection(connectionString);
			// The database info query runs only when the server can be reached.
			if (connectionSteps[1].IsSuccessful)
			{
				// GetTestResultsFromDbInfo always returns exactly four steps, so indexes 0 to 3
				// exist.
				var dbInfoSteps = (await GetTestResultsFromDbInfo(connectionCredentials, connectionString)).ToList();
				connectionSteps[2] = dbInfoSteps[0];
				connectionSteps[3] = dbInfoSteps[1];
				connectionSteps[4] = dbInfoSteps[2];
				connectionSteps[5] = dbInfoSteps[3];
			}

			return connectionSteps;
		}

		public TestConnectionStep CheckDatabaseServerConnection(string connectionString)
		{
			var databaseServerStep = new TestConnectionStep();
			try
			{
				// An exception is stored as the step's error message and IsSuccessful stays false.
				// The step is marked finished on both paths.
				databaseServerStep.IsSuccessful = _msSqlService.TestSqlConnection(connectionString);
			}
			catch (Exception e)
			{
				databaseServerStep.ErrorMessage = e.Message;
			}
			finally
			{
				databaseServerStep.IsFinished = true;
			}

			return databaseServerStep;
		}

		private async Task<IEnumerable<TestConnectionStep>> GetTestResultsFromDbInfo(ConnectionCredentials connectionCredentials, string connectionString)
		{
			// The four steps are, in order: user exists, user roles, core version and scheduler
			// owner.
			var testResults = Enumerable.Range(0, 4).Select(index => new TestConnectionStep
			{
				Server = connectionCredentials.ServerName,
				Cluster = connectionCredentials.ClusterName
			}).ToList();

			try
			{
				// Info level 2 is requested, which is the level GetDbInfo reads DatabaseRoles
				// from.
				var dbInfo = await GetDbInfo(connectionCredentials, 2, connectionString);

				// Every step is first marked successful, and then the user step is overwritten
				// with the active-user flag. Empty values are shown as "-".
				testResults.ForEach(test => test.IsSuccessful = true);
				testResults[0].IsSuccessful = dbInfo.IsActiveUser;
				testResults[0].InfoMessage = "-";

				testResults[1].InfoMessage = FormatInfo(dbInfo.DatabaseRoles);
				testResults[1].Details = FormatInfo(dbInfo.DatabaseRoles);

				testResults[2].InfoMessage = FormatInfo(dbInfo.RenlarelCoreVersion);

				testResults[3].InfoMessage = FormatInfo(dbInfo.SchedulerOwner);
			}
			catch (Exception e)
			{
				// If the query fails, all four steps get the same message and none is successful.
				testResults.ForEach(test => test.ErrorMessage = e.Message);
			}
			finally
			{
				testResults.ForEach(test => test.IsFinished = true);
			}

			// This runs on both paths. After an exception the user step is unsuccessful, so its
			// exception message is replaced by this text.
			if (!testResults[0].IsSuccessful)
			{
				testResults[0].ErrorMessage = "User does not exist in the database";
			}

			return testResults;
		}

		public void UpdateAppConfiguration(AppConfiguration updatedAppConfiguration)
		{
			// Only these four sections are replaced. Any other section keeps its stored value.
			_writableAppConfiguration.Update(appConfiguration =>
			{
				appConfiguration.CoreSettings = updatedAppConfiguration.CoreSettings;
				appConfiguration.ProxySettings = updatedAppConfiguration.ProxySettings;
				appConfiguration.EmailConfig = updatedAppConfiguration.EmailConfig;
				appConfiguration.ExternalLicenses = updatedAppConfiguration.ExternalLicenses;
			});
		}

		private TestDatabaseConnectionResult GetDatabaseConnectionResult(string server, string database, string userName,
			List<TestConnectionStep> testSteps)
		{
			// Step 0 (user info) has no field of its own, but any error message it has is still
			// joined into TestResult. The overall result needs only step 1 (reachability) and step
			// 4 (core version) to succeed. Step 4 succeeds whenever the info query returned, even
			// if the user is missing.
			return new TestDatabaseConnectionResult
			{
				DatabaseServer = server,
				FullDatabaseServerName = server + " (" + GetServerDataSource(server) + ")",
				Database = database,
				UserName = userName,
				DatabaseAccessibility = testSteps[1],
				UserExists = testSteps[2],
				UserRoles = testSteps[3],
				DatabaseVersion = testSteps[4],
				SchedulerOwnerServer = testSteps[5],
				TestResult = new TestConnectionStep
				{
					Server = server,
					Cluster = database,
					IsFinished = true,
					ErrorMessage = string.Join("\n", testSteps.Where(test => !string.IsNullOrEmpty(test.ErrorMessage)).Select(test => test.ErrorMessage)),
					IsSuccessful = testSteps[1].IsSuccessful && testSteps[4].IsSuccessful
				}
			};
		}

		public string GetConnectionString(string server, string cluster)
		{
			// An unknown server key throws a RenlarelException instead of returning null.
			var success = _appConfiguration.CoreSettings.DatabaseServers.TryGetValue(server, out var databaseServer);
			if (!success)
			{
				throw new RenlarelException("Cannot find database server configuration.");
			}

			var connectionString = _msSqlService.GetConnectionStringToDatabase(new ConnectionCredentials()
			{
				ServerName = server, ClusterName = cluster
			}, databaseServer!);

			// The database name is added only when the string names none. For example, "Server=x;"
			// becomes "Database=C1;Server=x;". The match is case-sensitive.
			return connectionString.Contains("Database") || connectionString.Contains("Initial Catalog")
				? connectionString
				: $"Database={cluster};{connectionString}";
		}

		public async Task<DbInfo> GetDbInfo(ConnectionCredentials connectionCredentials, int infoLevel = 1, string? connectionString = null)
		{
			// Each property is the first row matching both PropertyID and InfoLevel. A missing row
			// gives false, an empty string, null or 0.
			var rows = await GetDbInfoRows(connectionCredentials, infoLevel, connectionString).ToData();

			return new DbInfo
			{
				IsActiveUser = rows.FirstOrDefault(row => row.PropertyID == "CU01" && row.InfoLevel == 0)?.ValueInt == 1,
				IsAdministrator = rows.FirstOrDefault(row => row.PropertyID == "CU01" && row.InfoLevel == 1)?.ValueInt == 1,
				DatabaseRoles = rows.FirstOrDefault(row => row.PropertyID == "CU10" && row.InfoLevel == 2)?.ValueText ?? string.Empty,

				ClusterName = rows.FirstOrDefault(row => row.PropertyID == "C01" && row.InfoLevel == 1)?.ValueText ?? string.Empty,
				ClusterDescription = rows.FirstOrDefault(row => row.PropertyID == "C02" && row.InfoLevel == 1)?.ValueText ?? string.Empty,
				RenlarelCoreVersion = rows.FirstOrDefault(row => row.PropertyID == "C03" && row.InfoLevel == 1)?.ValueText ?? string.Empty,
				ClusterTileLogo = rows.FirstOrDefault(row => row.PropertyID == "C04" && row.InfoLevel == 1)?.ValueBinary,
				MaintenanceMode = rows.FirstOrDefault(row => row.PropertyID == "C05" && row.InfoLevel == 1)?.ValueInt == 1,
				SchedulerOwner = rows.FirstOrDefault(row => row.PropertyID == "C06" && row.InfoLevel == 1)?.ValueText ?? string.Empty,
				ActiveUsers = rows.FirstOrDefault(row => row.PropertyID == "C10" && row.InfoLevel == 1)?.ValueInt ?? 0
			};
		}

		private async Task<GetStoredProcedureResult<IReadOnlyCollection<DbInfoRow>>> GetDbInfoRows(ConnectionCredentials connectionCredentials,
			int infoLevel = 1, string connectionString = null)
		{
			ArgumentNullException.ThrowIfNull(connectionCredentials);

			// The procedure always runs under the "SQL" account, and the tested user is passed
			// only as the Username parameter.
			var credentials = new ConnectionCredentials
			{
				ServerName = connectionCredentials.ServerName,
				ClusterName = connectionCredentials.ClusterName,
				Username = "SQL"
			};

			// When no connection string is supplied, it is built from the "SQL" credentials.
			if (string.IsNullOrEmpty(connectionString))
			{
				connectionString = _clusterConnector.GetConnectionString(credentials);
			}

			return await _clusterConnector.GetCollection<DbInfoRow>(credentials, connectionString, "system.spGET_DBInfo",
				new { Username = connectionCredentials.Username, InfoLevel = infoLevel });
		}

		/// <summary>
		/// Turns null, empty or whitespace-only text into "-" so that table cells are never blank.
		/// </summary>
		private static string FormatInfo(string info) => string.IsNullOrWhiteSpace(info) ? "-" : info;

		private TestConnectionStep GetUserInfo(ConnectionCredentials connectionCredentials)
		{
			// The service account appears as "SQL" in credentials, so it is shown under its
			// service name instead.
			var username = connectionCredentials.Username;

			return new TestConnectionStep
			{
				Server = connectionCredentials.ServerName,
				Cluster = connectionCredentials.ClusterName,
				IsSuccessful = true,
				IsFinished = true,
				InfoMessage = username == "SQL" ? RENLARELServiceUser : username
			};
		}

		private string GetServerDataSource(string server)
		{
			// An unconfigured server gives an empty data source, which avoids an exception.
			var success = _appConfiguration.CoreSettings.DatabaseServers.TryGetValue(server, out var databaseServer);
			if (!success)
			{
				return string.Empty;
			}

			// The connection object is created only to read DataSource from the configured
			// connection string.
			var connection = _msSqlService.CreateSqlConnection(databaseServer.ConnectionString);
			return connection.DataSource;
		}
	}
}
