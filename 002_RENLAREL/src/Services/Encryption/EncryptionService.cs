using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RENLAREL.Services.Encryption
{
	/// <summary>
	/// Authenticated encryption (AES-256-GCM) with a key derived from a password (PBKDF2-SHA256, random salt).
	/// Output (base64): non-secret payload | salt | nonce | tag | cipher text.
	/// </summary>
	public class EncryptionService : IEncryptionService
	{
		private const int KeyByteSize = 32;
		private const int SaltByteSize = 16;
		private const int NonceByteSize = 12;
		private const int TagByteSize = 16;
		private const int Iterations = 100_000;
		private const int MinPasswordLength = 12;

		public byte[] NewKey()
		{
			return RandomNumberGenerator.GetBytes(KeyByteSize);
		}

		#nullable enable
		public string EncryptWithPassword(string secretMessage, string password, byte[]? nonSecretPayload = null)
		#nullable disable
		{
			ArgumentException.ThrowIfNullOrEmpty(secretMessage);
			CheckPassword(password);

			nonSecretPayload ??= Array.Empty<byte>();
			var salt = RandomNumberGenerator.GetBytes(SaltByteSize);
			var nonce = RandomNumberGenerator.GetBytes(NonceByteSize);
			var plainText = Encoding.UTF8.GetBytes(secretMessage);
			var cipherText = new byte[plainText.Length];
			var tag = new byte[TagByteSize];

			using (var aes = new AesGcm(DeriveKey(password, salt), TagByteSize))
			{
				aes.Encrypt(nonce, plainText, cipherText, tag, nonSecretPayload);
			}

			return Convert.ToBase64String(nonSecretPayload.Concat(salt).Concat(nonce).Concat(tag).Concat(cipherText).ToArray());
		}

		public string DecryptWithPassword(string encryptedMessage, string password, int nonSecretPayloadLength = 0)
		{
			ArgumentException.ThrowIfNullOrEmpty(encryptedMessage);
			CheckPassword(password);

			var data = Convert.FromBase64String(encryptedMessage);
			var headerLength = nonSecretPayloadLength + SaltByteSize + NonceByteSize + TagByteSize;
			if (nonSecretPayloadLength < 0 || data.Length < headerLength)
			{
				throw new CryptographicException("The encrypted message is too short.");
			}

			var payload = data.AsSpan(0, nonSecretPayloadLength);
			var salt = data.AsSpan(nonSecretPayloadLength, SaltByteSize).ToArray();
			var nonce = data.AsSpan(nonSecretPayloadLength + SaltByteSize, NonceByteSize);
			var tag = data.AsSpan(nonSecretPayloadLength + SaltByteSize + NonceByteSize, TagByteSize);
			var cipherText = data.AsSpan(headerLength);
			var plainText = new byte[cipherText.Length];

			using (var aes = new AesGcm(DeriveKey(password, salt), TagByteSize))
			{
				aes.Decrypt(nonce, cipherText, tag, plainText, payload);
			}

			return Encoding.UTF8.GetString(plainText);
		}

		private static byte[] DeriveKey(string password, byte[] salt)
		{
			return Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeyByteSize);
		}

		private static void CheckPassword(string password)
		{
			if (string.IsNullOrWhiteSpace(password) || password.Length < MinPasswordLength)
			{
				throw new ArgumentException($"The password must have at least {MinPasswordLength} characters.", nameof(password));
			}
		}
	}
}
