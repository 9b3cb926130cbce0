using System;
using System.Threading.Tasks;
using RENLAREL.Models;

namespace RENLAREL.Services.Encryption
{
	/// <summary>
	/// Encrypts secrets stored in a cluster (e.g. data source connection values) with that cluster's own key,
	/// which is made on first use and kept in the cluster's settings.
	/// </summary>
	public class RENLARELEncryptionProvider : IOCTEncryptionProvider
	{
		private const string EncryptionKeySettingId = "EncryptionKey";

		private readonly IEncryptionService _encryptionService;
		private readonly IUserPreferenceService _userPreferenceService;

		public RENLARELEncryptionProvider(IEncryptionService encryptionService, IUserPreferenceService userPreferenceService)
		{
			_encryptionService = encryptionService;
			_userPreferenceService = userPreferenceService;
		}

		public async Task<string> Decrypt(ConnectionCredentials connectionCredentials, string dataToDecrypt)
		{
			if (string.IsNullOrEmpty(dataToDecrypt))
			{
				return dataToDecrypt;
			}

			return _encryptionService.DecryptWithPassword(dataToDecrypt, await GetClusterKey(connectionCredentials));
		}

		public async Task<string> Encrypt(ConnectionCredentials connectionCredentials, string dataToEncrypt)
		{
			if (string.IsNullOrEmpty(dataToEncrypt))
			{
				return dataToEncrypt;
			}

			return _encryptionService.EncryptWithPassword(dataToEncrypt, await GetClusterKey(connectionCredentials));
		}

		private async Task<string> GetClusterKey(ConnectionCredentials connectionCredentials)
		{
			var key = await _userPreferenceService.GetStringSetting(connectionCredentials, EncryptionKeySettingId, null);

			if (string.IsNullOrEmpty(key))
			{
				key = Convert.ToBase64String(_encryptionService.NewKey());
				await _userPreferenceService.SetStringSetting(connectionCredentials, EncryptionKeySettingId, key);
			}

			return key;
		}
	}
}
