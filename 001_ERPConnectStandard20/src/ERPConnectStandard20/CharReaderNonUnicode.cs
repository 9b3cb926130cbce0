/*
 * Helpers for RFC fields with one byte per character: the static trims return a field's length
 * without trailing NUL or space bytes, and ReadCharacter decodes that many bytes with the given
 * encoding.
 */
using System;
using System.Text;

namespace ERPConnect
{
	internal sealed class CharReaderNonUnicode
	{
		private readonly Encoding encoding;

		internal CharReaderNonUnicode(Encoding encoding)
		{
			this.encoding = encoding ?? throw new ArgumentNullException("encoding");
		}

		internal static unsafe int TrimEndNul(int sizeInBytes, byte* buffer)
		{
			if (0 == sizeInBytes) {
				return 0;
			}
			// Scans backward from the last byte and returns one past the last non-NUL byte, so an
			// all-NUL field gives 0.
			for (int i = (checked(sizeInBytes - 1)); 0 <= i; i = (checked(i - 1))) {
				if (0 != *(buffer + i)) {
					return checked(i + 1);
				}
			}
			return 0;
		}

		internal static unsafe int TrimEndSpace(int sizeInBytes, byte* buffer)
		{
			if (0 == sizeInBytes) {
				return 0;
			}
			for (int i = (checked(sizeInBytes - 1)); 0 <= i; i = (checked(i - 1))) {
				if (32 != *(buffer + i)) {
					return checked(i + 1);
				}
			}
			return 0;
		}

		internal unsafe string ReadCharacter(int sizeInBytes, byte* buffer)
		{
			if (0 != sizeInBytes) {
				return new string((sbyte*)buffer, 0, sizeInBytes, encoding);
			}
			return String.Empty;
		}
	}
}
