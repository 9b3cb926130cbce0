using System;
using System.Security.Cryptography;
using System.Text;


namespace ERPConnect
{
	/// <summary>
	/// Helper for obfuscating ERP passwords.
	/// </summary>
	public static class Obfuscation
	{
		private static readonly Encoding defaultEncoding = Wellano.Common.Encoding.Utf16LeNoBom.Instance;
		private static readonly byte[] defaultKey = new byte[32]; // placeholder
		private static readonly byte[] defaultIV = new byte[16]; // placeholder

		/// <summary>
		/// Obfuscates a data array.
		/// </summary>
		/// <param name="data">The data to obfuscate (not null).</param>
		/// <param name="key">The key for obfuscation (not null).</param>
		/// <param name="iv">The initialization vector for obfuscation (not null).</param>
		/// <returns>The obfuscated data.</returns>
		public static byte[] Obfuscate(byte[] data, byte[] key, byte[] iv)
		{
			if (data == null) {
				throw new ArgumentNullException("data");
			}
			if (key == null) {
				throw new ArgumentNullException("key");
			}
			if (iv == null) {
				throw new ArgumentNullException("iv");
			}
			// AES with the provider defaults (CBC, PKCS7 padding), so the output is padded to a
			// multiple of 16 bytes. Key and iv lengths must suit AES, or CreateEncryptor throws.
			using (var obfuscatingAlgorithm = new AesCryptoServiceProvider()) {
				using (var encryptor = obfuscatingAlgorithm.CreateEncryptor(key, iv)) {
					var obfuscatedData = encryptor.TransformFinalBlock(data, 0, data.Length);
					return obfuscatedData;
				}
			}
		}

		/// <summary>
		/// Obfuscates a text and returns a Base64 encoded string.
		/// </summary>
		/// <param name="cleartext">The text to obfuscate (not null).</param>
		/// <param name="encoding">The encoding to use for string to array conversion (not null).</param>
		/// <param name="key">The key for obfuscation (not null).</param>
		/// <param name="iv">The initialization vector for obfuscation (not null).</param>
		/// <returns>The Base64 encoded obfuscated data.</returns>
		public static string Obfuscate(string cleartext, Encoding encoding, byte[] key, byte[] iv)
		{
			if (cleartext == null) {
				throw new ArgumentNullException("cleartext");
			}
			if (encoding == null) {
				throw new ArgumentNullException("encoding");
			}
			byte[] obfuscatedData = Obfuscate(encoding.GetBytes(cleartext), key, iv);
			string base64ObfuscatedData = Convert.ToBase64String(obfuscatedData);
			return base64ObfuscatedData;
		}

		/// <summary>
		/// Obfuscates a password with a fixed key.
		/// </summary>
		/// <param name="cleartext">The text to obfuscate (not null).</param>
		/// <returns>The encoded obfuscated data.</returns>
		public static string Obfuscate(string cleartext)
		{
			return Obfuscate(cleartext, defaultEncoding, defaultKey, defaultIV);
		}

		/// <summary>
		/// Obfuscates a password with a fixed key.
		/// </summary>
		/// <param name="cleartext">The text to obfuscate (not null).</param>
		/// <returns>The encoded obfuscated data.</returns>
		/// <remarks>Use <see cref="Obfuscate(string clearText, Encoding encoding, byte[] key, byte[] iv)"/> instead of this function.</remarks>
		[Obsolete("Only for backward compatibilty, please use Obfuscate(string cleartext) instead")]
		public static string ObfuscateMore(string cleartext)
		{
			var lowercaseHex = Obfuscate(cleartext, Wellano.Common.Encoding.Utf8NoPreamble.Instance, defaultKey, defaultIV);
			checked {
				var len = lowercaseHex.Length;
				return "###" + lowercaseHex.Substring(0, len - 2) + lowercaseHex.Substring(len - 2, 2).Replace('=', '!');
			}
		}

		/// <summary>
		/// Deobfuscates a data array.
		/// </summary>
		/// <param name="obfuscatedData">The data to deobfuscate (not null).</param>
		/// <param name="key">The key for obfuscation (not null).</param>
		/// <param name="iv">The initialization vector for obfuscation (not null).</param>
		/// <returns>The deobfuscated data.</returns>
		public static byte[] Deobfuscate(byte[] obfuscatedData, byte[] key, byte[] iv)
		{
			if (obfuscatedData == null) {
				throw new ArgumentNullException("obfuscatedData");
			}
			if (key == null) {
				throw new ArgumentNullException("key");
			}
			if (iv == null) {
				throw new ArgumentNullException("iv");
			}
			using (var obfuscatingAlgorithm = new AesCryptoServiceProvider()) {
				using (var decryptor = obfuscatingAlgorithm.CreateDecryptor(key, iv)) {
					// TransformFinalBlock throws when the data length is not a whole number of
					// 16-byte blocks.
					var data = decryptor.TransformFinalBlock(obfuscatedData, 0, obfuscatedData.Length);
					return data;
				}
			}
		}

		/// <summary>
		/// Deobfuscates a base 64 coded obfuscated data and returns the cleartext.
		/// </summary>
		/// <param name="obfuscatedText">The base 64 coded data (not null).</param>
		/// <param name="encoding">The encoding to use for array to string conversion (not null).</param>
		/// <param name="key">The key for obfuscation (not null).</param>
		/// <param name="iv">The initialization vector for obfuscation (not null).</param>
		/// <returns>The cleartext string.</returns>
		public static string Deobfuscate(string obfuscatedText, Encoding encoding, byte[] key, byte[] iv)
		{
			if (obfuscatedText == null) {
				throw new ArgumentNullException("obfuscatedText");
			}
			if (encoding == null) {
				throw new ArgumentNullException("encoding");
			}
			// Throws FormatException if the text is not valid Base64.
			byte[] obfuscatedData = Convert.FromBase64String(obfuscatedText);
			byte[] data = Deobfuscate(obfuscatedData, key, iv);
			string cleartext = encoding.GetString(data);
			return cleartext;
		}

		/// <summary>
		/// Deobfuscates a string obfuscated by Obfuscation.Obfuscate.
		/// </summary>
		/// <param name="obfuscatedText">The base 64 coded data (not null).</param>
		/// <returns>The cleartext string.</returns>
		public static string Deobfuscate(string obfuscatedText)
		{
			return Deobfuscate(obfuscatedText, defaultEncoding, defaultKey, defaultIV);
		}

		/// <summary>
		/// Deobfuscates a string obfuscated by ObfuscateMore.
		/// </summary>
		/// <param name="obfuscatedText">The base 64 coded data (not null).</param>
		/// <returns>The cleartext string.</returns>
		/// <remarks>Use <see cref="Deobfuscate(string obfuscatedText, Encoding encoding, byte[] key, byte[] iv)"/> instead of this function.</remarks>
		[Obsolete("Only for backward compatibilty, please use Deobfuscate(string obfuscatedText) instead")]
		public static string DeobfuscateMore(string text)
		{
			// null and empty are passed through unchanged.
			if (String.IsNullOrEmpty(text)) {
				return text;
			}
			var len = text.Length;
			if (len < 27 || !text.StartsWith("###", StringComparison.Ordinal)) { // 3 (for ###) + 24
				// not obfuscated, continue as it is
				return text;
			}
			return checked(Deobfuscate(text.Substring(3, len-3-2) + text.Substring(len-2, 2).Replace('!', '='), Wellano.Common.Encoding.Utf8NoPreamble.Instance, defaultKey, defaultIV));
		}
	}
}
