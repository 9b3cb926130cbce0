/*
 * Sequential-layout structs describe parameters and tables to the native RFC library, along with
 * conversions between RFCTableCollection and native tables. Table names are packed one byte per
 * character, without terminators, into one pinned buffer that the caller must free. Rows go out
 * through CreateTable or MergeRows and come back through CopyRows, and ToTableValues returns the
 * row counts that ToExistingStructs later takes as oldRowsCounts.
 */
using System;
using System.Runtime.InteropServices;

namespace ERPConnect.Classic
{
	/// <summary>
	/// Sequential layout keeps the declared field order: name pointer, name length, type code,
	/// value length and value address.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal unsafe struct RFC_PARAMETER
	{
		private readonly byte* name;
		[MarshalAs(UnmanagedType.U4)]
		private uint nlen;
		[MarshalAs(UnmanagedType.U4)]
		private uint type;
		[MarshalAs(UnmanagedType.U4)]
		private uint leng;
		private void* addr;

		private RFC_PARAMETER(byte* name, uint nlen,
			uint type, uint leng, void* value)
		{
			this.name = name;
			this.nlen = nlen;
			this.type = type;
			this.leng = leng;
			this.addr = value;
		}

		internal static RFC_PARAMETER CreateByteStruct(byte* name,
			int nameLength, byte* value, int valueSize)
		{
			// Checked casts turn a negative length into an OverflowException rather than a huge
			// unsigned value; the string and xstring factories pass a length of 0.
			return new RFC_PARAMETER(name, checked((uint)nameLength),
				(uint)RFCTYPE.RFCTYPE_BYTE, checked((uint)valueSize), value);
		}

		internal static RFC_PARAMETER CreateStringStruct(byte* name,
			int nameLength, byte* value)
		{
			return new RFC_PARAMETER(name, checked((uint)nameLength),
				(uint)RFCTYPE.RFCTYPE_STRING, 0, value);
		}

		internal static RFC_PARAMETER CreateXmlStruct(byte* name,
			int nameLength, byte* value, int valueLength)
		{
			return new RFC_PARAMETER(name, checked((uint)nameLength),
				(uint)RFCTYPE.RFCTYPE_XMLDATA, checked((uint)valueLength), value);
		}

		internal static RFC_PARAMETER CreateXStringStruct(byte* name,
			int nameLength, RFC_XSTRING* value)
		{
			return new RFC_PARAMETER(name, checked((uint)nameLength),
				(uint)RFCTYPE.RFCTYPE_XSTRING, 0, value);
		}
	}

	[StructLayout(LayoutKind.Sequential)]
	internal unsafe struct RFC_TABLE
	{
		private readonly byte* name;
		[MarshalAs(UnmanagedType.U4)]
		private uint nlen;
		[MarshalAs(UnmanagedType.U4)]
		private uint type;
		[MarshalAs(UnmanagedType.U4)]
		private uint leng;
		[MarshalAs(UnmanagedType.SysUInt)]
		private IntPtr ithandle;
		[MarshalAs(UnmanagedType.U4)]
		private RFC_ITMODE itmode;
		[MarshalAs(UnmanagedType.I4)]
		private int newitab;

		internal RFC_TABLE(byte* name, uint nameLength, uint typeHandle,
			uint length, IntPtr tableHandle)
		{
			this.name = name;
			this.nlen = nameLength;
			this.type = typeHandle;
			this.leng = length;
			this.ithandle = tableHandle;
			this.itmode = RFC_ITMODE.RFC_ITMODE_BYREFERENCE;
			this.newitab = 0;
		}

		internal void Free()
		{
			RFCAPI.DestroyTable(ref this.ithandle);
		}

		internal static RFC_TABLE[] ToEmptyStructs(RFCTableCollection tables,
			out GCHandle namesPin)
		{
			int count = tables.Count;
			// The buffer holds count*30 bytes. If the names' total length exceeds that, the copy
			// throws IndexOutOfRangeException, and any character above 255 throws
			// OverflowException. For example, "T1" and "ITEMS" fill bytes 0-1 and 2-6 of a 60-byte
			// buffer.
			byte[] tableNamesBuffer = new byte[checked(count * 30)];
			int[] tableNameLengths = new int[count];
			int nameBufferIndex = 0;

			for (int i = 0; i < count; i++)
			{
				char[] tableName = tables[i].Name.ToCharArray();
				tableNameLengths[i] = tableName.Length;
				for (int j = 0; j < tableNameLengths[i]; j++)
					tableNamesBuffer[nameBufferIndex++] = checked((byte)tableName[j]);
			}

			namesPin = GCHandle.Alloc(tableNamesBuffer, GCHandleType.Pinned);
			// One element more than the table count; the last element stays default-initialized,
			// with all fields zero.
			RFC_TABLE[] structs = new RFC_TABLE[checked(count + 1)];

			try
			{
				byte* namePointer = (byte*)namesPin.AddrOfPinnedObject().ToPointer();

				for (int i = 0; i < count; i++)
				{
					structs[i] = new RFC_TABLE(namePointer, checked((uint)tableNameLengths[i]),
						(uint)RFCTYPE.RFCTYPE_BYTE, checked((uint)tables[i].Columns.RowLength),
						IntPtr.Zero);

					// Moves past this name, so in the example above the second struct points at
					// offset 2.
					namePointer += tableNameLengths[i];
				}

				return structs;
			}
			catch
			{
				// The pin is freed here only on failure; on success the caller owns namesPin and
				// must free it.
				if (namesPin.IsAllocated)
					namesPin.Free();
				throw;
			}
		}

		internal static RFC_TABLE[] ToNewStructs(RFCTableCollection tables,
			SAPEncodingInfo sapEncodingInfo, out GCHandle namesPin)
		{
			int count = tables.Count;
			byte[] tableNamesBuffer = new byte[checked(count * 30)];
			int[] tableNameLengths = new int[count];
			int nameBufferIndex = 0;

			for (int i = 0; i < count; i++)
			{
				char[] tableName = tables[i].Name.ToCharArray();
				tableNameLengths[i] = tableName.Length;
				for (int j = 0; j < tableNameLengths[i]; j++)
					tableNamesBuffer[nameBufferIndex++] = checked((byte)tableName[j]);
			}

			namesPin = new GCHandle();
			RFC_TABLE[] structs = new RFC_TABLE[checked(count + 1)];

			// All tables' rows are serialized into this single buffer, which the finally block
			// disposes on every exit, including success.
			ByteBuffer rows = tables.ToRfcValues(sapEncodingInfo);

			try
			{
				namesPin = GCHandle.Alloc(tableNamesBuffer, GCHandleType.Pinned);
				byte* namePointer = (byte*)namesPin.AddrOfPinnedObject().ToPointer();
				byte* rowsPointer = rows.Start;

				for (int i = 0; i < count; i++)
				{
					int rowLength = tables[i].Columns.RowLength;
					// rowsPointer is passed by ref and is not advanced here, so moving on to the
					// next table's rows depends on CreateTable.
					IntPtr tableHandle = RFCAPI.CreateTable(namePointer,
						tables[i].Columns.RowLength, tables[i].Rows.Count, ref rowsPointer);
					structs[i] = new RFC_TABLE(namePointer, checked((uint)tableNameLengths[i]),
						(uint)RFCTYPE.RFCTYPE_BYTE, checked((uint)rowLength), tableHandle);

					namePointer += tableNameLengths[i];
				}

				return structs;
			}
			catch
			{
				// On failure every struct is freed, including any not yet created, whose handle is
				// still IntPtr.Zero.
				if (namesPin.IsAllocated)
					namesPin.Free();

				for (int i = 0; i < count; i++)
					structs[i].Free();

				throw;
			}
			finally
			{
				rows.Dispose();
			}
		}

		/// <summary>
		/// Writes each table's current rows into its existing native handle. oldRowsCounts[i] must
		/// be the count ToTableValues returned for table i, and structs must hold at least
		/// tables.Count entries.
		/// </summary>
		internal static void ToExistingStructs(RFCTableCollection tables,
			SAPEncodingInfo sapEncodingInfo, RFC_TABLE[] structs, uint[] oldRowsCounts)
		{
			int count = tables.Count;

			using (ByteBuffer rows = tables.ToRfcValues(sapEncodingInfo))
			{
				byte* rowsPointer = rows.Start;

				for (int i = 0; i < count; i++)
				{
					checked
					{
						RFCAPI.MergeRows(structs[i].ithandle,
							(uint)tables[i].Columns.RowLength,
							(uint)tables[i].Rows.Count,
							oldRowsCounts[i],
							ref rowsPointer);
					}
				}
			}
		}

		/// <summary>
		/// Copies each native table's rows into the managed table at the same index and returns the
		/// row counts read, in table order.
		/// </summary>
		internal static uint[] ToTableValues(RFC_TABLE[] structs, RFCTableCollection tables,
			SAPEncodingInfo encodingInfo)
		{
			int count = tables.Count;
			uint[] originalRowsCounts = new uint[count];

			for (int i = 0; i < count; i++)
			{
				RFC_TABLE rfcTable = structs[i];

				uint rowsCount = RFCAPI.DetermineRowsCount(rfcTable.ithandle);
				RFCAPI.CopyRows(rfcTable.ithandle, rowsCount, tables[i], encodingInfo);

				originalRowsCounts[i] = rowsCount;
			}

			return originalRowsCounts;
		}
	}
}
