using System.Text;

namespace RENLAREL.Services.Integration
{
	/// <summary>
	/// Reads the database password of an Access (.mdb/.accdb) file from its header page, so that the file can be opened
	/// for import. The header from offset 0x18 is RC4-masked with the key 0x6b39dac7; the password lies at 0x42
	/// (Jet 3: 20 single-byte characters; Jet 4 and later: 20 UTF-16 characters, also masked with the creation date at 0x72).
	/// </summary>
	public class MdbService : IMdbService
	{
		private const int MaskedHeaderOffset = 0x18;
		private const int VersionOffset = 0x14;
		private const int PasswordOffset = 0x42;
		private const int CreationDateOffset = 0x72;

		public string ReadMdbPassword(string mdbFilePath)
		{
			var header = new byte[0x80 + MaskedHeaderOffset];
			using (var stream = File.OpenRead(mdbFilePath))
			{
				if (stream.Read(header, 0, header.Length) < header.Length)
				{
					throw new InvalidDataException($"'{mdbFilePath}' is not an Access database.");
				}
			}

			var isJet3 = header[VersionOffset] == 0;
			var keyStream = Rc4KeyStream(new byte[] { 0xC7, 0xDA, 0x39, 0x6B }, isJet3 ? 126 : 128);
			for (var i = 0; i < keyStream.Length; i++)
			{
				header[MaskedHeaderOffset + i] ^= keyStream[i];
			}

			var password = new byte[isJet3 ? 20 : 40];
			Array.Copy(header, PasswordOffset, password, 0, password.Length);

			if (!isJet3)
			{
				var creationDate = BitConverter.ToDouble(header, CreationDateOffset);
				var dateMask = BitConverter.GetBytes((int)creationDate);
				for (var i = 0; i < password.Length; i++)
				{
					password[i] ^= dateMask[i % dateMask.Length];
				}
			}

			if (password.All(b => b == 0))
			{
				return null;
			}

			var text = isJet3 ? Encoding.Latin1.GetString(password) : Encoding.Unicode.GetString(password);
			return text.TrimEnd('\0');
		}

		private static byte[] Rc4KeyStream(byte[] key, int length)
		{
			var s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
			for (int i = 0, j = 0; i < 256; i++)
			{
				j = (j + s[i] + key[i % key.Length]) & 0xFF;
				(s[i], s[j]) = (s[j], s[i]);
			}

			var result = new byte[length];
			for (int n = 0, i = 0, j = 0; n < length; n++)
			{
				i = (i + 1) & 0xFF;
				j = (j + s[i]) & 0xFF;
				(s[i], s[j]) = (s[j], s[i]);
				result[n] = s[(s[i] + s[j]) & 0xFF];
			}

			return result;
		}
	}
}
