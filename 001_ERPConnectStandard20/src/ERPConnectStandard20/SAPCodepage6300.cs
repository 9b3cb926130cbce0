/*
 * An encoding in which characters below 256 map to one byte of the same value and all others are
 * encoded through code page 932 as two bytes. The count methods use the same split as the
 * conversions, so counts and conversions agree. On decode, a byte from 129 through 159 starts a
 * two-byte pair, and any other byte is one character.
 */
using System.Text;

namespace ERPConnect
{
	internal sealed class SAPCodepage6300 : Encoding
	{
		private static readonly Encoding sjis = GetEncoding(932);

		public override int GetByteCount(char[] chars, int index, int count)
		{
			int resultCount = 0;
			for (int i = index, max = checked(index + count); i < max; i = checked(i + 1)) {
				if (256 > chars[i]) {
					resultCount = checked(resultCount + 1);
				} else {
					resultCount = checked(resultCount + 2);
				}
			}
			return resultCount;
		}

		public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
		{
			// Reserves two byte slots for each wide char, then encodes all of them in one code
			// page 932 call and copies the pairs back by index, so each must yield exactly two
			// bytes.
			var doubles = new char[charCount];
			var positions = new int[charCount];
			int doubleindex = 0;
			int byteindex = byteIndex;
			for (int i = charIndex, max = checked(charIndex + charCount); i < max; i = checked(i + 1)) {
				if (256 > chars[i]) {
					bytes[byteindex] = (byte)chars[i];
					byteindex = checked(byteindex + 1);
				} else {
					doubles[doubleindex] = chars[i];
					positions[doubleindex] = byteindex;
					doubleindex = checked(doubleindex + 1);
					byteindex = checked(byteindex + 2);
				}
			}
			var xxx = sjis.GetBytes(doubles, 0, doubleindex);
			for (int i = 0; i < doubleindex; i = checked(i + 1)) {
				bytes[positions[i]] = xxx[2 * i];
				bytes[positions[i] + 1] = xxx[2 * i + 1];
			}
			// bytes written is diff of byteindex to byteIndex
			return byteindex - byteIndex;
		}

		public override int GetCharCount(byte[] bytes, int index, int count)
		{
			int resultCount = 0;
			for (int i = index, max = checked(index + count); i < max; i = checked(i + 1)) {
				// A 129–159 byte and the byte after it count as one char, so bytes 65, 130, 160,
				// 66 give 3.
				if (128 < bytes[i] && 160 > bytes[i]) {
					// skip one byte :-)
					i = checked(i + 1);
				}
				resultCount = checked(resultCount + 1);
			}
			return resultCount;
		}

		public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
		{
			var doublebytes = new byte[byteCount];
			var positions = new int[byteCount / 2];
			int doubleindex = 0;
			int charindex = charIndex;
			for (int i = byteIndex, max = checked(byteIndex + byteCount); i < max; i = checked(i + 1)) {
				if (128 < bytes[i] && 160 > bytes[i]) {
					doublebytes[doubleindex] = bytes[i];
					// positions is indexed per pair, and a lead byte at the end with no follower
					// is collected alone.
					positions[doubleindex / 2] = charindex;
					doubleindex = checked(doubleindex + 1);
					i = checked(i + 1);
					if (i < max) {
						doublebytes[doubleindex] = bytes[i];
						doubleindex = checked(doubleindex + 1);
					}
				} else {
					chars[charindex] = (char)bytes[i];
				}
				charindex = checked(charindex + 1);
			}
			var xxx = sjis.GetChars(doublebytes, 0, doubleindex);
			for (int i = 0; i < doubleindex; i = checked(i + 1)) {
				// Each decoded pair's char goes into the slot recorded for that pair.
				chars[positions[i / 2]] = xxx[i / 2];
			}

			// chars written is diff of charindex to charIndex
			return charindex - charIndex;
		}

		public override int GetMaxByteCount(int charCount)
		{
			return checked(2 * charCount);
		}

		public override int GetMaxCharCount(int byteCount)
		{
			return byteCount;
		}
	}
}
