using System;

namespace ERPConnect.NW
{
	/// <summary>
	/// The tables of a call, marshalled for the NetWeaver RFC library: each row is one byte field of the row's length.
	/// </summary>
	internal sealed class NwTableGroup : IDisposable
	{
		/// <summary>The byte length of one row.</summary>
		internal struct Slot
		{
			internal uint Length;
		}

		internal readonly int count;
		internal readonly RFCTableCollection tables;
		internal readonly uint offset;
		internal readonly Slot[] structs;
		internal int[] rowsCounts;
		internal ByteBuffer bytes;

		/// <param name="tables">The tables.</param>
		/// <param name="offset">The index of the first table in the function description.</param>
		internal NwTableGroup(RFCTableCollection tables, uint offset)
		{
			this.tables = tables;
			this.count = tables.Count;
			this.offset = offset;
			this.structs = new Slot[count];
			for (int i = 0; i < count; i++)
				structs[i].Length = (uint)tables[i].Columns.UnpaddedRowLength;
		}

		/// <summary>
		/// Writes the rows of all tables into <see cref="bytes"/>.
		/// </summary>
		internal void WriteValues(SAPEncodingInfo encoding)
		{
			bytes?.Dispose();
			bytes = tables.ToRfcValues(encoding);
		}

		/// <summary>
		/// The table descriptions for the function description.
		/// </summary>
		internal RFC_PARAMETER_DESC[] MakeDescriptions(IntPtr[] types)
		{
			var result = new RFC_PARAMETER_DESC[count];
			for (int i = 0; i < count; i++)
			{
				result[i].name = tables[i].Name;
				result[i].type = (uint)RFCTYPE.ITAB;
				result[i].direction = RFC_DIRECTION.RFC_TABLES;
				result[i].typeDescHandle = types[i];
			}
			return result;
		}

		public void Dispose()
		{
			bytes?.Dispose();
			bytes = null;
		}
	}
}
