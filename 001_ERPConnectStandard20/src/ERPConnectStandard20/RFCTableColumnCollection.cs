using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

using Wellano.Common;

namespace ERPConnect
{
	/// <summary>
	/// The columns of a structure or of a table row, with their offsets and the row length.
	/// </summary>
	public sealed class RFCTableColumnCollection : IList<RFCTableColumn>, IXmlPersist
	{
		private readonly NamedList<RFCTableColumn> columns = new NamedList<RFCTableColumn>();

		private readonly List<IncludeStructure> includes = new List<IncludeStructure>();

		/// <summary>
		/// The DDIC name of the structure (empty if built by hand).
		/// </summary>
		public string ABAPStructureName { get; set; } = string.Empty;

		/// <summary>
		/// The length of a row in bytes, including the padding at its end.
		/// </summary>
		public int RowLength { get; set; }

		/// <summary>
		/// The length of a row in bytes up to the end of its last column.
		/// </summary>
		public int UnpaddedRowLength
		{
			get
			{
				int result = 0;
				foreach (RFCTableColumn column in columns)
					result = Math.Max(result, column.Offset + column.Length);
				return result;
			}
		}

		/// <summary>
		/// The includes of the structure.
		/// </summary>
		public IList<IncludeStructure> Includes
		{
			get { return includes; }
		}

		public int Count
		{
			get { return columns.Count; }
		}

		bool ICollection<RFCTableColumn>.IsReadOnly
		{
			get { return false; }
		}

		public RFCTableColumn this[int index]
		{
			get { return columns[index]; }
			set { columns[index] = value; }
		}

		public RFCTableColumn this[string name]
		{
			get { return columns[NameToIndex(name)]; }
		}

		/// <summary>
		/// Adds a column behind the last one; the row length grows by its length.
		/// </summary>
		public void Add(RFCTableColumn column)
		{
			if (column == null)
				throw new ArgumentNullException(nameof(column));
			if (column.Offset == 0 && columns.Count > 0)
				column.Offset = RowLength;
			columns.Add(column);
			RowLength = Math.Max(RowLength, column.Offset + column.Length);
		}

		public RFCTableColumn Add(string name, int length, RFCTYPE type)
		{
			return Add(name, length, 0, type);
		}

		public RFCTableColumn Add(string name, int length, int decimals, RFCTYPE type)
		{
			var column = new RFCTableColumn(name, length, decimals, type, RowLength);
			columns.Add(column);
			RowLength = checked(RowLength + length);
			return column;
		}

		/// <summary>
		/// Adds a column at a given offset (as the SAP dictionary describes it).
		/// </summary>
		public RFCTableColumn Add(string name, int length, int decimals, RFCTYPE type, int offset)
		{
			var column = new RFCTableColumn(name, length, decimals, type, offset);
			columns.Add(column);
			RowLength = Math.Max(RowLength, checked(offset + length));
			return column;
		}

		public void Insert(int index, RFCTableColumn item)
		{
			columns.Insert(index, item);
		}

		public void RemoveAt(int index)
		{
			columns.RemoveAt(index);
		}

		public bool Remove(RFCTableColumn item)
		{
			return columns.Remove(item);
		}

		public void Clear()
		{
			columns.Clear();
			includes.Clear();
			RowLength = 0;
		}

		public bool Contains(RFCTableColumn item)
		{
			return columns.Contains(item);
		}

		public int IndexOf(RFCTableColumn item)
		{
			return columns.IndexOf(item);
		}

		public void CopyTo(RFCTableColumn[] array, int arrayIndex)
		{
			columns.CopyTo(array, arrayIndex);
		}

		public IEnumerator<RFCTableColumn> GetEnumerator()
		{
			return columns.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		internal bool TryGetIndex(string name, out int index)
		{
			return columns.TryGetIndex(StringHelper.ToUpperTrimNull(name) ?? string.Empty, out index);
		}

		/// <summary>
		/// The index of the named column.
		/// </summary>
		/// <exception cref="ArgumentException">no such column</exception>
		internal int NameToIndex(string name)
		{
			if (TryGetIndex(name, out int index))
				return index;
			throw new ArgumentException("Column '" + name + "' does not exist", nameof(name));
		}

		/// <summary>
		/// Lays the columns out anew (offsets and row length) by the alignment ABAP uses for their types.
		/// </summary>
		internal void Align(bool isUnicode)
		{
			int offset = 0;
			int maxAlignment = 1;
			foreach (RFCTableColumn column in columns)
			{
				if (column.NestedColumns != null && column.Type == RFCTYPE.STRUCTURE)
				{
					column.NestedColumns.Align(isUnicode);
					column.Length = column.NestedColumns.RowLength;
				}
				int alignment = GetAlignment(column.Type, isUnicode);
				maxAlignment = Math.Max(maxAlignment, alignment);
				offset = RoundUp(offset, alignment);
				column.Offset = offset;
				offset = checked(offset + column.Length);
			}
			RowLength = RoundUp(offset, maxAlignment);
		}

		private static int RoundUp(int value, int alignment)
		{
			return (value + alignment - 1) / alignment * alignment;
		}

		private static int GetAlignment(RFCTYPE type, bool isUnicode)
		{
			switch (type)
			{
				case RFCTYPE.INT2:
					return 2;
				case RFCTYPE.INT:
					return 4;
				case RFCTYPE.FLOAT:
				case RFCTYPE.INT8:
				case RFCTYPE.UTCLONG:
				case RFCTYPE.DECF16:
				case RFCTYPE.STRING:
				case RFCTYPE.XSTRING:
				case RFCTYPE.ITAB:
					return 8;
				case RFCTYPE.DECF34:
					return 16;
				case RFCTYPE.CHAR:
				case RFCTYPE.NUM:
				case RFCTYPE.DATE:
				case RFCTYPE.TIME:
					return isUnicode ? 2 : 1;
				default:
					return 1;
			}
		}

		/// <summary>
		/// Maps an ABAP internal type letter (EXID, INTTYPE) to the RFC type.
		/// </summary>
		internal static RFCTYPE ExidToRfcType(string exid)
		{
			switch (string.IsNullOrEmpty(exid) ? ' ' : exid[0])
			{
				case 'C': return RFCTYPE.CHAR;
				case 'N': return RFCTYPE.NUM;
				case 'D': return RFCTYPE.DATE;
				case 'T': return RFCTYPE.TIME;
				case 'X': return RFCTYPE.BYTE;
				case 'P': return RFCTYPE.BCD;
				case 'I': return RFCTYPE.INT;
				case 's': return RFCTYPE.INT2;
				case 'b': return RFCTYPE.INT1;
				case '8': return RFCTYPE.INT8;
				case 'F': return RFCTYPE.FLOAT;
				case 'a': return RFCTYPE.DECF16;
				case 'e': return RFCTYPE.DECF34;
				case 'g': return RFCTYPE.STRING;
				case 'y': return RFCTYPE.XSTRING;
				case 'p': return RFCTYPE.UTCLONG;
				case 'u':
				case 'v': return RFCTYPE.STRUCTURE;
				case 'h': return RFCTYPE.ITAB;
				default: return RFCTYPE.CHAR;
			}
		}

		/// <summary>
		/// Reads the columns of a DDIC structure or table from the SAP system (DDIF_FIELDINFO_GET).
		/// </summary>
		internal static RFCTableColumnCollection Retrieve(string structureName, R3Connection connection)
		{
			if (string.IsNullOrEmpty(structureName))
				throw new ArgumentException("cannot be null or empty", nameof(structureName));
			if (connection == null)
				throw new ArgumentNullException(nameof(connection));

			var function = new RFCFunction("DDIF_FIELDINFO_GET") { Connection = connection };
			int factor = connection.IsUnicode ? 2 : 1;
			function.Exports.Add("TABNAME", RFCTYPE.CHAR, 30 * factor).ParamValue = structureName;
			var dfies = new RFCTableColumnCollection
			{
				{ "FIELDNAME", 30 * factor, 0, RFCTYPE.CHAR, 30 * factor },
				{ "POSITION", 4 * factor, 0, RFCTYPE.NUM, 61 * factor },
				{ "OFFSET", 6 * factor, 0, RFCTYPE.NUM, 65 * factor },
				{ "INTLEN", 6 * factor, 0, RFCTYPE.NUM, 167 * factor },
				{ "DECIMALS", 6 * factor, 0, RFCTYPE.NUM, 179 * factor },
				{ "INTTYPE", 1 * factor, 0, RFCTYPE.CHAR, 189 * factor },
			};
			function.Tables.Add(new RFCTable("DFIES_TAB", dfies));
			function.Execute();

			var result = new RFCTableColumnCollection { ABAPStructureName = structureName.ToUpperInvariant() };
			foreach (RFCStructure row in function.Tables["DFIES_TAB"].Rows)
			{
				string fieldName = row["FIELDNAME"].ToString().Trim();
				if (fieldName.Length == 0 || fieldName[0] == '.')
					continue;
				result.Add(fieldName,
					int.Parse(row["INTLEN"].ToString(), CultureInfo.InvariantCulture),
					int.Parse(row["DECIMALS"].ToString(), CultureInfo.InvariantCulture),
					ExidToRfcType(row["INTTYPE"].ToString()),
					int.Parse(row["OFFSET"].ToString(), CultureInfo.InvariantCulture));
			}
			return result;
		}

		void IXmlPersist.Write(XmlWriter writer)
		{
			writer.WriteStartElement("Structure");
			writer.WriteAttributeString("Name", ABAPStructureName ?? string.Empty);
			writer.WriteAttributeString("RowLength", RowLength.ToString(CultureInfo.InvariantCulture));
			foreach (RFCTableColumn column in columns)
				((IXmlPersist)column).Write(writer);
			writer.WriteEndElement();
		}

		void IXmlPersist.Read(XmlReader reader)
		{
			Clear();
			if (!reader.IsStartElement("Structure"))
				return;
			ABAPStructureName = reader.GetAttribute("Name") ?? string.Empty;
			string rowLength = reader.GetAttribute("RowLength");
			if (reader.IsEmptyElement)
			{
				reader.ReadStartElement();
				return;
			}
			reader.ReadStartElement();
			while (reader.IsStartElement())
			{
				var column = new RFCTableColumn(string.Empty);
				((IXmlPersist)column).Read(reader);
				Add(column);
			}
			reader.ReadEndElement();
			if (!string.IsNullOrEmpty(rowLength))
				RowLength = int.Parse(rowLength, CultureInfo.InvariantCulture);
		}
	}
}
