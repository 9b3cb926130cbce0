/*
 * Declares asynchronous string encryption and decryption, each of which takes a database
 * connection's credentials.
 */
using System.Threading.Tasks;
using RENLAREL.Models;

namespace RENLAREL.Services.Encryption
{
	public interface IOCTEncryptionProvider
	{
		Task<string> Decrypt(ConnectionCredentials connectionCredentials, string dataToDecrypt);
		Task<string> Encrypt(ConnectionCredentials connectionCredentials, string dataToEncrypt);
	}
}
