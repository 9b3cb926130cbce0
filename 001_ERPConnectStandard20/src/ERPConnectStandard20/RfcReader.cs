/*
 * Decodes typed RFC field values from an unmanaged byte buffer through one shared cursor, so
 * consecutive Read calls walk consecutive fields. Create picks a subclass from the SAP encoding
 * info, and the character width (one or two bytes) and the byte order decide how characters and
 * integers are decoded. Read dispatches on the RFC type. Character fields are first measured for
 * trailing NUL and space padding without moving the cursor, then decoded, and the cursor then
 * moves by the full field size.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ERPConnect
{
	internal abstract class RfcReader
	{
		protected unsafe RfcReader(byte* buffer)
		{
			if (null == buffer) {
				throw new ArgumentNullException("buffer");
			}
			Buffer = buffer;
		}

		/// <summary>
		/// A null buffer returns null here instead of the exception the constructor throws, so
		/// callers must handle a null reader.
		/// </summary>
		internal static unsafe RfcReader Create(byte* buffer, SAPEncodingInfo sapEncodingInfo)
		{
			if (null == buffer) {
				// nothing todo
				return null;
			}
			if (sapEncodingInfo.TwoBytesPerCharacter) {
				if (sapEncodingInfo.IsBigEndian) {
					return new RfcReaderBigEndianUnicode(buffer);
				}
				return new RfcReaderLittleEndianUnicode(buffer);
			} else {
				if (sapEncodingInfo.IsBigEndian) {
					return new RfcReaderBigEndianNonUnicode(buffer, sapEncodingInfo.GetEncoding());
				}
				return new RfcReaderLittleEndianNonUnicode(buffer, sapEncodingInfo.GetEncoding());
			}
		}

		/// <summary>
		/// This is the cursor into the caller's unmanaged memory, and every read moves it by
		/// exactly the bytes consumed. No bounds are checked, so the caller must keep reads within
		/// the field layout.
		/// </summary>
		internal unsafe byte* Buffer {
			get;
			set;
		}

		protected unsafe byte Read()
		{
			var res = *Buffer;
			Buffer = Buffer + 1;
			return res;
		}

		internal unsafe void Skip(int count)
		{
			if (0 == count) {
				return;
			}
			Buffer = Buffer + count;
		}

		private decimal ReadPackedNumber(int sizeInBytes, int decimalsCount)
		{
			// A packed field of n bytes holds 2n-1 decimal digit nibbles plus a trailing sign
			// nibble. For example, 3 bytes with 2 decimals give 5 digits with 3 before the point,
			// so the first digit is weighted 100.
			var nleft = checked(2 * sizeInBytes - 1);
			var toberead = nleft;
			var high = true;
			var fetchedCount = checked(nleft - decimalsCount);
			// At most 28 digits are kept and the leading ones beyond that are not read. Whole
			// bytes are skipped via Skip, and when the skip count is odd the next digit sits in a
			// low nibble, so high starts false.
			if (28 < fetchedCount) {
				var skip = checked(fetchedCount - 28);
				Skip(skip / 2);
				toberead = checked(nleft - skip);
				fetchedCount = 28;
				high = 0 == skip % 2;
			}
			var stagecount = (decimal)Math.Pow(10, checked(fetchedCount - 1));
			// When decoding starts on a low nibble, that nibble's byte must be fetched up front,
			// because the loop only reads a new byte for high nibbles.
			byte value = high ? (byte)0 : Read();
			var result = new decimal(0);
			for (var i = 0; toberead > i; i = checked(i + 1)) {
				if (high) {
					value = Read();
					result += (value >> 4) * stagecount;
				} else {
					result += (value & 0xF) * stagecount;
				}
				high = !high;
				stagecount /= new decimal(10);
			}
			// After the loop, value holds the last byte, whose low nibble is the sign, and only
			// 0xD negates. For example, 0x12 0x34 0x5D with 2 decimals gives -123.45.
			if ((value & 0xF) == 0xD) {
				return -result;
			}
			return result;
		}

		protected abstract string ReadCharacter(int sizeInBytes, int sizeTrimmed);

		protected abstract double ReadFloat();

		protected abstract int ReadInteger4Bytes();

		protected abstract short ReadInteger2Bytes();

		private byte ReadInteger1Byte()
		{
			return Read();
		}

		protected abstract long ReadInteger8Bytes();

		private unsafe byte[] ReadRaw(int size)
		{
			var value = new byte[size];
			Marshal.Copy(new IntPtr(Buffer), value, 0, size);
			Buffer = Buffer + size;
			return value;
		}

		protected abstract int TrimEndNul(int sizeInBytes);

		protected abstract int TrimEndSpace(int sizeInBytes);

		internal object Read(int sizeInBytes, int decimals, RFCTYPE rfcType)
		{
			int trimmedSizeInBytes;
			switch (rfcType) {
				// NULs are trimmed before spaces so that spaces sitting in front of trailing NULs
				// also go. For example, AB followed by two spaces and two NULs in 6 bytes reads as
				// AB, and the cursor still advances 6.
				case RFCTYPE.CHAR:
					trimmedSizeInBytes = TrimEndNul(sizeInBytes);
					trimmedSizeInBytes = TrimEndSpace(trimmedSizeInBytes);
					return ReadCharacter(sizeInBytes, trimmedSizeInBytes);
				// Date, time and numeric text keep their trailing spaces, and only NUL padding is
				// removed.
				case RFCTYPE.DATE:
				case RFCTYPE.TIME:
				case RFCTYPE.NUM:
					trimmedSizeInBytes = TrimEndNul(sizeInBytes);
					return ReadCharacter(sizeInBytes, trimmedSizeInBytes);
				case RFCTYPE.BCD:
					return ReadPackedNumber(sizeInBytes, decimals);
				case RFCTYPE.INT:
					return ReadInteger4Bytes();
				case RFCTYPE.FLOAT:
					return ReadFloat();
				case RFCTYPE.BYTE:
					return ReadRaw(sizeInBytes);
				case RFCTYPE.INT2:
					return ReadInteger2Bytes();
				case RFCTYPE.INT1:
					return ReadInteger1Byte();
				case RFCTYPE.INT8:
					return ReadInteger8Bytes();
				case RFCTYPE.UTCLONG:
					return new UtcLong(ReadInteger8Bytes());
				// Decimal floating-point fields come back as raw bytes of a fixed width, whatever
				// sizeInBytes says.
				case RFCTYPE.DECF16:
					return ReadRaw(8);
				case RFCTYPE.DECF34:
					return ReadRaw(16);
				default:
					throw new NotSupportedException(Messages.Typenotsupportedinthiscontext);
			}
		}
	}

	/// <summary>
	/// Integers are assembled most significant byte first. This relies on C# evaluating the
	/// operands of | from left to right, so the first Read supplies the top byte.
	/// </summary>
	internal abstract class RfcReaderBigEndian : RfcReader
	{
		protected unsafe RfcReaderBigEndian(byte* buffer)
			: base(buffer)
		{
		}

		protected override long ReadInteger8Bytes()
		{
			return ((long)Read() << 56) | ((long)Read() << 48) | ((long)Read() << 40) | ((long)Read() << 32) | ((long)Read() << 24) | ((long)Read() << 16) | ((long)Read() << 8) | Read();
		}

		protected override double ReadFloat()
		{
			return BitConverter.Int64BitsToDouble(ReadInteger8Bytes());
		}

		protected override int ReadInteger4Bytes()
		{
			return (Read() << 24) | (Read() << 16) | (Read() << 8) | Read();
		}

		protected override short ReadInteger2Bytes()
		{
			// The bytes are combined as an unsigned 16-bit value whose bits are then taken as
			// signed, so 0xFF 0xFE gives -2.
			return unchecked((short)((ushort)((ushort)(Read() << 8) | Read())));
		}
	}

	/// <summary>
	/// Numbers come from the big-endian base, while character trimming and decoding are handed to
	/// CharReaderNonUnicode at the current cursor.
	/// </summary>
	internal sealed class RfcReaderBigEndianNonUnicode : RfcReaderBigEndian
	{
		private readonly CharReaderNonUnicode charReader;

		internal unsafe RfcReaderBigEndianNonUnicode(byte* buffer, Encoding encoding)
			: base(buffer)
		{
			charReader = new CharReaderNonUnicode(encoding);
		}

		protected override unsafe int TrimEndNul(int sizeInBytes)
		{
			return CharReaderNonUnicode.TrimEndNul(sizeInBytes, Buffer);
		}

		protected override unsafe int TrimEndSpace(int sizeInBytes)
		{
			return CharReaderNonUnicode.TrimEndSpace(sizeInBytes, Buffer);
		}

		protected override unsafe string ReadCharacter(int sizeInBytes, int sizeTrimmed)
		{
			var result = charReader.ReadCharacter(sizeTrimmed, Buffer);
			Skip(sizeInBytes);
			return result;
		}
	}

	internal sealed class RfcReaderBigEndianUnicode : RfcReaderBigEndian
	{
		internal unsafe RfcReaderBigEndianUnicode(byte* buffer)
			: base(buffer)
		{
		}

		protected override unsafe int TrimEndNul(int sizeInBytes)
		{
			// Works in 2-byte code units and ignores an odd trailing byte. The result is the byte
			// length up to and including the last unit that is not 0x00 0x00.
			var length = sizeInBytes >> 1;
			if (0 == length) {
				return 0;
			}
			var buffer = Buffer;
			for (int i = checked((length << 1) - 2); 0 <= i; i = checked(i - 2)) {
				if ((0 != *(buffer + i)) || (0 != *(buffer + i + 1))) {
					return checked(i + 2);
				}
			}
			return 0;
		}

		protected override unsafe int TrimEndSpace(int sizeInBytes)
		{
			var length = sizeInBytes >> 1;
			if (0 == length) {
				return 0;
			}
			var buffer = Buffer;
			for (int i = checked((length << 1) - 2); 0 <= i; i = checked(i - 2)) {
				// A big-endian UTF-16 space is 0x00 0x20, so a unit stops the trim if either byte
				// differs.
				if ((0 != *(buffer + i)) || (32 != *(buffer + i + 1))) {
					return checked(i + 2);
				}
			}
			return 0;
		}

		protected override string ReadCharacter(int sizeInBytes, int sizeTrimmed)
		{
			// we need it trimmed by char (2 bytes)
			var charCount = sizeTrimmed >> 1;
			var charArray = new Char[charCount];
			for (int i = 0; charCount > i; i = checked(i + 1)) {
				ushort value = checked((ushort)(Read() << 8));
				value |= Read();
				charArray[i] = (char)value;
			}
			// The trims always leave sizeTrimmed even, so reading charCount units plus this skip
			// consumes exactly sizeInBytes.
			Skip(checked(sizeInBytes - sizeTrimmed));
			return new String(charArray);
		}
	}

	/// <summary>
	/// Numbers are read by dereferencing the cursor directly, which uses the host's byte order, and
	/// the cursor advances by the type's size.
	/// </summary>
	internal abstract class RfcReaderLittleEndian : RfcReader
	{
		protected unsafe RfcReaderLittleEndian(byte* buffer)
			: base(buffer)
		{
		}

		protected override unsafe double ReadFloat()
		{
			var value = *(double*)Buffer;
			Buffer = Buffer + sizeof(double);
			return value;
		}

		protected override unsafe int ReadInteger4Bytes()
		{
			var value = *(int*)Buffer;
			Buffer = Buffer + sizeof(int);
			return value;
		}

		protected override unsafe short ReadInteger2Bytes()
		{
			var value = *(short*)Buffer;
			Buffer = Buffer + sizeof(short);
			return value;
		}

		protected override unsafe long ReadInteger8Bytes()
		{
			var value = *(long*)Buffer;
			Buffer = Buffer + sizeof(long);
			return value;
		}
	}

	internal sealed class RfcReaderLittleEndianNonUnicode : RfcReaderLittleEndian
	{
		private readonly CharReaderNonUnicode charReader;

		internal unsafe RfcReaderLittleEndianNonUnicode(byte* buffer, Encoding encoding)
			: base(buffer)
		{
			charReader = new CharReaderNonUnicode(encoding);
		}

		protected override unsafe int TrimEndNul(int sizeInBytes)
		{
			return CharReaderNonUnicode.TrimEndNul(sizeInBytes, Buffer);
		}

		protected override unsafe int TrimEndSpace(int sizeInBytes)
		{
			return CharReaderNonUnicode.TrimEndSpace(sizeInBytes, Buffer);
		}

		protected override unsafe string ReadCharacter(int sizeInBytes, int sizeTrimmed)
		{
			var result = charReader.ReadCharacter(sizeTrimmed, Buffer);
			Skip(sizeInBytes);
			return result;
		}
	}

	internal sealed class RfcReaderLittleEndianUnicode : RfcReaderLittleEndian
	{
		internal unsafe RfcReaderLittleEndianUnicode(byte* buffer)
			: base(buffer)
		{
		}

		protected override unsafe int TrimEndNul(int sizeInBytes)
		{
			var length = sizeInBytes >> 1;
			if (0 == length) {
				return 0;
			}
			var buffer = Buffer;
			for (int i = checked((length << 1) - 2); 0 <= i; i = checked(i - 2)) {
				if ((0 != *(buffer + i)) || (0 != *(buffer + i + 1))) {
					return checked(i + 2);
				}
			}
			return 0;
		}

		protected override unsafe int TrimEndSpace(int sizeInBytes)
		{
			var length = sizeInBytes >> 1;
			if (0 == length) {
				return 0;
			}
			var buffer = Buffer;
			for (int i = checked((length << 1) - 2); 0 <= i; i = checked(i - 2)) {
				// A little-endian space is 0x20 0x00, the mirror of the big-endian check.
				if ((32 != *(buffer + i)) || (0 != *(buffer + i + 1))) {
					return checked(i + 2);
				}
			}
			return 0;
		}

		protected override unsafe string ReadCharacter(int sizeInBytes, int sizeTrimmed)
		{
			var charCount = sizeTrimmed >> 1;
			string result;
			if (0 == charCount) {
				result = String.Empty;
			} else {
				// Copies charCount UTF-16 code units straight from the buffer. The cursor then
				// moves past the whole field, including the trimmed padding.
				result = new string((char*)Buffer, 0, charCount);
			}
			Buffer = Buffer + sizeInBytes;
			return result;
		}
	}
}
