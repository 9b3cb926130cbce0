/*
 * Declares key generation and password-based encryption and decryption of strings, with an
 * optional non-secret payload and its length.
 */
namespace RENLAREL.Services.Encryption
{
	public interface IEncryptionService
	{
		byte[] NewKey();
		#nullable enable
		string EncryptWithPassword(string secretMessage, string password, byte[]? nonSecretPayload = null);
		#nullable disable
		string DecryptWithPassword(string encryptedMessage, string password, int nonSecretPayloadLength = 0);
	}
}
