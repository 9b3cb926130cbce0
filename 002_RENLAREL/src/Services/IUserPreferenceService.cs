/*
 * Declares settings access per database connection. Typed getters read a setting by id and take a
 * default value. Setters write a value and return a bool. On top of these are dedicated reads for
 * timeouts, scheduler state and owner server, ETL log level, pipeline global parameters, bulk copy
 * options, OData credentials, the pipeline queue flag and the product file size limit. Whole user
 * preferences can also be loaded and saved.
 */
using RENLAREL.Models;
using RENLAREL.Models.DatabaseSettings;
using RENLAREL.Models.Parameters;
using RENLAREL.Models.Tables;
using System.Threading.Tasks;

namespace RENLAREL.Services
{
	public interface IUserPreferenceService
	{
		Task<UserPreferences> GetUserPreferences(ConnectionCredentials connectionCredentials);
		Task SaveUserPreferences(ConnectionCredentials connectionCredentials, UserPreferences userPreferences);

		/// <summary>
		/// Among the getters, only this one makes the default optional, and it defaults to false.
		/// </summary>
		Task<bool> GetBooleanSetting(ConnectionCredentials connectionCredentials, string settingId, bool defaultValue = false);
		Task<string> GetTextSetting(ConnectionCredentials connectionCredentials, string settingId, string defaultValue);
		Task<string> GetStringSetting(ConnectionCredentials connectionCredentials, string settingId, string defaultValue);
		Task<long> GetNumberSetting(ConnectionCredentials connectionCredentials, string settingId, long defaultValue);
		/// <summary>
		/// The JSON getter and setter are generic, so the caller picks the type T to read or write.
		/// </summary>
		Task<T> GetJSONSetting<T>(ConnectionCredentials connectionCredentials, string settingId, T defaultValue);
		/// <summary>
		/// Unlike the typed getters, this takes no default and returns a TSettings value.
		/// </summary>
		Task<TSettings> GetSetting(ConnectionCredentials connectionCredentials, string settingId);

		Task<bool> SetBooleanSetting(ConnectionCredentials connectionCredentials, string settingId, bool value);
		Task<bool> SetTextSetting(ConnectionCredentials connectionCredentials, string settingId, string value);
		Task<bool> SetStringSetting(ConnectionCredentials connectionCredentials, string settingId, string value);
		/// <summary>
		/// Only the number setter takes a nullable value and a nullable default.
		/// </summary>
		Task<bool> SetNumberSetting(ConnectionCredentials connectionCredentials, string settingId, long? value, long? defaultValue);
		Task<bool> SetJSONSetting<T>(ConnectionCredentials connectionCredentials, string settingId, T value);

		/// <summary>
		/// Command and integration timeouts each come in a minutes variant and a seconds variant.
		/// </summary>
		Task<int> GetCommandTimeoutInMinutes(ConnectionCredentials connectionCredentials);
		Task<int> GetCommandTimeoutInSeconds(ConnectionCredentials connectionCredentials);

        Task<int> GetIntegrationTimeoutInMinutes(ConnectionCredentials connectionCredentials);
        Task<int> GetIntegrationTimeoutInSeconds(ConnectionCredentials connectionCredentials);

        Task<bool> GetSchedulerEnabled(ConnectionCredentials connectionCredentials);

		Task<string> GetSchedulerOwnerServer(ConnectionCredentials connectionCredentials);
		Task SetSchedulerOwnerServer(ConnectionCredentials connectionCredentials, string ownerServerName);

		Task<string> GetEtlLogLevel(ConnectionCredentials connectionCredentials);

		Task<Parameter[]> GetPipelineGlobalParameters(ConnectionCredentials connectionCredentials);
		Task SetPipelineGlobalParameters(ConnectionCredentials connectionCredentials, Parameter[] globalParameters);

		Task<BulkCopyOptions> GetBulkCopyOptions(ConnectionCredentials connectionCredentials);

		Task<string> GetODataUsername(ConnectionCredentials connectionCredentials);
		Task<string> GetODataPassword(ConnectionCredentials connectionCredentials);

		Task<bool> GetPipelineQueueEnabled(ConnectionCredentials connectionCredentials);

		Task<long> GetProductFileSizeLimitInMegabytes(ConnectionCredentials connectionCredentials);
	}
}
