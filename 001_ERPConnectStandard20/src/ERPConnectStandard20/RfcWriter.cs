/*
 * Encodes typed values into an unmanaged byte buffer for RFC through one shared cursor, so
 * consecutive Write calls fill consecutive fields. Create picks a subclass from the SAP encoding
 * info. The base class writes packed decimals, integers, floats and raw bytes, and subclasses
 * decide how characters are counted, encoded and padded. Character fields are cut to the field and
 * right-padded with spaces, while numeric text is left-padded with zeros.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ERPConnect
{
	internal abstract class RfcWriter
	{
		protected unsafe RfcWriter(byte* buffer)
		{
			if (null == buffer) {
				throw new ArgumentNullException("buffer");
			}
			Buffer = buffer;
		}

		protected unsafe byte* Buffer {
			get;
			set;
		}

		/// <summary>
		/// A null buffer yields null rather than an exception. Non-Unicode output uses one class
		/// whatever IsBigEndian says.
		/// </summary>
		internal static unsafe RfcWriter Create(byte* buffer, SAPEncodingInfo sapEncodingInfo)
		{
			if (null == buffer) {
				// nothing todo
				return null;
			}
			if (sapEncodingInfo.TwoBytesPerCharacter) {
				if (sapEncodingInfo.IsBigEndian) {
					return new RfcWriterUnicodeBigEndian(buffer);
				}
				return new RfcWriterUnicodeLittleEndian(buffer);
			} else {
				return new RfcWriterNonUnicode(buffer, sapEncodingInfo.GetEncoding());
			}
		}

		protected unsafe void Write(byte value)
		{
			*Buffer = value;
			Buffer = Buffer + 1;
		}

		internal void PadZeroBytes(int count)
		{
			for (int i = 0; count > i; i = checked(i + 1)) {
				Write(0);
			}
		}

		private void WriteCharacter(string value, int sizeInBytes)
		{
			// Text longer than the field is cut, and the bytes actually written are padded with
			// spaces up to the field size. For example, AB in a 10-byte Unicode field writes 4
			// bytes and then 3 space units.
			int maxCharsCount = GetMaxCharsCount(sizeInBytes);
			int charsCount = value.Length;
			if (charsCount > maxCharsCount) {
				charsCount = maxCharsCount;
			}
			int bytesCount = 0;
			if (0 < charsCount) {
				bytesCount = Write(value.ToCharArray(0, charsCount), sizeInBytes);
			}
			PadCharacter(checked(sizeInBytes - bytesCount));
		}

		private void WriteNumeric(string value, int sizeInBytes)
		{
			// Right-aligns digit text: with one byte per char, 42 in a 6-byte field writes 0000
			// and then 42. A value that does not fit gets no padding and keeps only its leftmost
			// characters, so 1234567 in 6 bytes becomes 123456.
			int trimmedValueLength = value.Length;
			var minBytesCount = GetMinBytesCount(trimmedValueLength);
			int padded = 0;
			if (sizeInBytes > minBytesCount) {
				padded = checked(sizeInBytes - minBytesCount);
				PadNumeric(padded);
			} else {
				minBytesCount = sizeInBytes;
				trimmedValueLength = GetMaxCharsCount(minBytesCount);
			}
			if (0 < trimmedValueLength) {
				Write(value.ToCharArray(0, trimmedValueLength), checked(sizeInBytes - padded));
			}
		}

		protected abstract int GetMaxCharsCount(int bytesCount);

		protected abstract int GetMinBytesCount(int charsCount);

		protected abstract void PadCharacter(int bytesCount);

		protected abstract void PadNumeric(int bytesCount);

		protected abstract int Write(char[] value, int sizeInBytes);

		private void WritePackedNumber(decimal value, int sizeInBytes, int decimalsCount)
		{
			byte sign;
			if (0 > value) {
				sign = 0xD;
			} else {
				sign = 0xC;
				if (0 == value) {
					// special case value == 0 because there would be an initial 0xf as decimal digit
					PadZeroBytes(checked(sizeInBytes - 1));
					Write(sign);
					return;
				}
			}
			// The digit layout matches RfcReader, with 2n-1 digit nibbles and a sign nibble. For
			// example, 123.45 in 3 bytes with 2 decimals gives 5 digits with the first weighted
			// 100, written as 0x12 0x34 0x5C.
			var toberead = checked(2 * sizeInBytes - 1);
			var bytesDigitsCount = toberead;
			var fetchedCount = checked(toberead - decimalsCount);
			// Keeps at most 28 integer digits and fills the dropped leading positions with whole
			// zero bytes. For example, 20 bytes with 2 decimals give 39 digits, of which 30 are
			// kept, after 4 zero bytes.
			if (28 < fetchedCount) {
				fetchedCount = 28;
				bytesDigitsCount = checked(28 + decimalsCount);
				PadZeroBytes(checked(toberead / 2 - bytesDigitsCount / 2));
			}
			var stageplace = (decimal)Math.Pow(10, checked(fetchedCount - 1));
			var remaining = Math.Abs(value);
			// The integer part must fit the digits available, so with 3 integer digits the value
			// must stay below 1000 or this throws.
			if (remaining >= stageplace * new decimal(10)) {
				throw new ArgumentOutOfRangeException("decimalNumber", "absolute decimal value " + value.ToString() + " exceeds range of " + sizeInBytes.ToString() + " packed bytes");
			}
			byte b = 0;
			// With an odd digit count the first digit goes into a high nibble. With an even count
			// it fills a byte alone in the low nibble while b is still 0.
			var high = 1 == bytesDigitsCount % 2;
			for (var i = 0; bytesDigitsCount > i; i = checked(i + 1)) {
				// Each digit is found by repeatedly subtracting the current place value, and since
				// remaining stays below ten places the break is reached by j = 9. Digits beyond
				// the decimals count are dropped, not rounded.
				for (int j = 0; 10 > j; j = checked(j + 1)) {
					if (remaining >= stageplace) {
						remaining -= stageplace;
					} else {
						if (high) {
							b = checked((byte)(j << 4));
						} else {
							Write(checked((byte)(b + j)));
						}
						high = !high;
						break;
					}
				}
				stageplace /= new decimal(10);
			}
			// The last digit is still in b's high nibble, and the sign completes the final byte.
			Write(checked((byte)(b + sign)));
		}

		/// <summary>
		/// Floats and integers are stored in the host's byte order for every subclass.
		/// </summary>
		private unsafe void WriteFloat(double value)
		{
			*(double*)Buffer = value;
			Buffer = Buffer + sizeof(double);
		}

		private unsafe void WriteInteger4Bytes(int value)
		{
			*(int*)Buffer = value;
			Buffer = Buffer + sizeof(int);
		}

		private unsafe void WriteInteger2Bytes(short value)
		{
			*(short*)Buffer = value;
			Buffer = Buffer + sizeof(short);
		}

		private unsafe void WriteInteger8Bytes(long value)
		{
			*(long*)Buffer = value;
			Buffer = Buffer + sizeof(long);
		}

		private void WriteInteger1Byte(byte value)
		{
			Write(value);
		}

		private unsafe void WriteRaw(byte[] value, int size)
		{
			// A short array is left-padded with zero bytes and a long one is cut to size, so size
			// 4 with {1, 2} writes 00 00 01 02.
			int length = value.Length;
			if (size > length) {
				PadZeroBytes(checked(size - length));
			} else {
				length = size;
			}
			Marshal.Copy(value, 0, new IntPtr(Buffer), length);
			Buffer = Buffer + length;
		}

		internal void Write(object value, int sizeInBytes, int decimals, RFCTYPE rfcType)
		{
			// The casts unbox value to the exact type for its RFC type, so a boxed long passed as
			// INT throws InvalidCastException. STRUCTURE hands this writer to the value so that
			// its fields continue at the same cursor.
			switch (rfcType) {
				case RFCTYPE.CHAR:
					WriteCharacter((string)value, sizeInBytes);
					return;
				case RFCTYPE.DATE:
				case RFCTYPE.TIME:
				case RFCTYPE.NUM:
					WriteNumeric((string)value, sizeInBytes);
					return;
				case RFCTYPE.BCD:
					WritePackedNumber((decimal)value, sizeInBytes, decimals);
					return;
				case RFCTYPE.INT:
					WriteInteger4Bytes((int)value);
					return;
				case RFCTYPE.STRUCTURE:
					((IRfcSerializable)value).Write(this);
					return;
				case RFCTYPE.FLOAT:
					WriteFloat((double)value);
					return;
				case RFCTYPE.BYTE:
					WriteRaw((byte[])value, sizeInBytes);
					return;
				case RFCTYPE.INT2:
					WriteInteger2Bytes((short)value);
					return;
				case RFCTYPE.INT1:
					WriteInteger1Byte((byte)value);
					return;
				case RFCTYPE.INT8:
					WriteInteger8Bytes((long)value);
					return;
				case RFCTYPE.UTCLONG:
					WriteInteger8Bytes(((UtcLong)value).Ticks);
					return;
				case RFCTYPE.DECF16:
					WriteRaw((byte[])value, 8);
					return;
				case RFCTYPE.DECF34:
					WriteRaw((byte[])value, 16);
					return;
				default:
					throw new NotSupportedException(Messages.Typenotsupportedinthiscontext);
			}
		}
	}

	internal sealed class RfcWriterNonUnicode : RfcWriter
	{
		private readonly Encoding encoding;
		/// <summary>
		/// These hold the single-byte encodings of space and of the digit zero, cached for padding.
		/// The constructor rejects any encoding where either one takes more than one byte.
		/// </summary>
		private readonly byte space;
		private readonly byte zero;

		internal unsafe RfcWriterNonUnicode(byte* buffer, Encoding encoding)
			: base(buffer)
		{
			this.encoding = encoding ?? throw new ArgumentNullException("encoding");
			var bytes = this.encoding.GetBytes(" ");
			if (bytes.Length != 1) {
				throw new ArgumentException("space uses multibyte codepoint");
			}
			space = bytes[0];
			bytes = this.encoding.GetBytes("0");
			if (bytes.Length != 1) {
				throw new ArgumentException("zero uses multibyte codepoint");
			}
			zero = bytes[0];
		}

		protected override int GetMaxCharsCount(int bytesCount)
		{
			return bytesCount;
		}

		protected override int GetMinBytesCount(int charsCount)
		{
			return charsCount;
		}

		protected override void PadCharacter(int bytesCount)
		{
			for (int i = 0; bytesCount > i; i = checked(i + 1)) {
				Write(space);
			}
		}

		protected override void PadNumeric(int bytesCount)
		{
			for (int i = 0; bytesCount > i; i = checked(i + 1)) {
				Write(zero);
			}
		}

		/// <summary>
		/// Encodes directly into the buffer, limited to sizeInBytes, and advances by the bytes
		/// actually produced so the caller can pad the rest.
		/// </summary>
		protected override unsafe int Write(char[] value, int sizeInBytes)
		{
			var charCount = value.Length;
			if (0 == charCount || 0 == sizeInBytes) {
				return 0;
			}
			int n;
			fixed (char* c = value) {
				n = encoding.GetBytes(c, charCount, Buffer, sizeInBytes);
			}
			Buffer = Buffer + n;
			return n;
		}
	}

	internal sealed class RfcWriterUnicodeBigEndian : RfcWriter
	{
		internal unsafe RfcWriterUnicodeBigEndian(byte* buffer)
			: base(buffer)
		{
		}

		protected override int GetMaxCharsCount(int bytesCount)
		{
			return bytesCount >> 1;
		}

		protected override int GetMinBytesCount(int charsCount)
		{
			return charsCount << 1;
		}

		protected override void PadCharacter(int bytesCount)
		{
			// Padding is written in whole 2-byte units, so an odd leftover byte is not written.
			int charCount = bytesCount >> 1;
			for (int i = 0; charCount > i; i = checked(i + 1)) {
				Write(0);
				Write(32);
			}
		}

		protected override void PadNumeric(int bytesCount)
		{
			int charCount = bytesCount >> 1;
			for (int i = 0; charCount > i; i = checked(i + 1)) {
				Write(0);
				Write(48);
			}
		}

		protected override int Write(char[] value, int sizeInBytes)
		{
			int charCount = value.Length;
			if (0 == charCount || 0 == sizeInBytes) {
				return 0;
			}
			// Caps the count at the field's capacity in units, writes each char high byte first,
			// and returns the number of bytes written.
			int fieldCharCount = sizeInBytes >> 1;
			if (fieldCharCount < charCount) {
				charCount = fieldCharCount;
			}
			for (int i = 0; charCount > i; i = checked(i + 1)) {
				var my_char = value[i];
				Write(checked((byte)(my_char >> 8)));
				Write((byte)my_char);
			}
			return charCount << 1;
		}
	}

	internal sealed class RfcWriterUnicodeLittleEndian : RfcWriter
	{
		internal unsafe RfcWriterUnicodeLittleEndian(byte* buffer)
			: base(buffer)
		{
		}

		protected override int GetMaxCharsCount(int bytesCount)
		{
			return bytesCount >> 1;
		}

		protected override int GetMinBytesCount(int charsCount)
		{
			return charsCount << 1;
		}

		protected override void PadCharacter(int bytesCount)
		{
			int charCount = bytesCount >> 1;
			for (int i = 0; charCount > i; i = checked(i + 1)) {
				Write(32);
				Write(0);
			}
		}

		protected override void PadNumeric(int bytesCount)
		{
			int charCount = bytesCount >> 1;
			for (int i = 0; charCount > i; i = checked(i + 1)) {
				Write(48);
				Write(0);
			}
		}

		protected override unsafe int Write(char[] value, int sizeInBytes)
		{
			int charCount = value.Length;
			if (0 == charCount || 0 == sizeInBytes) {
				return 0;
			}
			int fieldCharCount = sizeInBytes >> 1;
			if (fieldCharCount < charCount) {
				charCount = fieldCharCount;
			}
			int size = charCount << 1;
			// Copies UTF-16 code units into the buffer in host byte order.
			Marshal.Copy(value, 0, new IntPtr(Buffer), charCount);
			Buffer = Buffer + size;
			return size;
		}
	}
}
