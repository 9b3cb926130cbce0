using System;

namespace ERPConnect.NW
{
	/// <summary>
	/// Converts deep values (tables as parameters) to and from the nested form <see cref="NwApi"/> passes field by field:
	/// a table as object[rows, columns], a structure as object[], any other value as its XML string.
	/// </summary>
	internal static class NwValues
	{
		internal static object[,] FromTable(RFCTable table)
		{
			RFCTableColumnCollection columns = table.Columns;
			int rowCount = table.RowCount;
			var result = new object[rowCount, columns.Count];
			for (int row = 0; row < rowCount; row++)
				for (int column = 0; column < columns.Count; column++)
					result[row, column] = FromValue(table[row, column], columns[column]);
			return result;
		}

		private static object FromValue(object value, RFCTableColumn column)
		{
			switch (column.Type)
			{
				case RFCTYPE.ITAB:
					return FromTable((RFCTable)value);
				case RFCTYPE.STRUCTURE:
					var structure = (RFCStructure)value;
					var values = new object[structure.Columns.Count];
					for (int i = 0; i < values.Length; i++)
						values[i] = FromValue(structure[i], structure.Columns[i]);
					return values;
				default:
					return XmlHelper.ScalarToXmlPersist(value, column.Type);
			}
		}

		internal static void ToTable(object value, RFCTable table)
		{
			table.Rows.Clear();
			var rows = value as object[,];
			if (rows == null)
				return;
			RFCTableColumnCollection columns = table.Columns;
			for (int row = 0; row < rows.GetLength(0); row++)
			{
				RFCStructure structure = table.AddRow();
				for (int column = 0; column < columns.Count; column++)
					structure[column] = ToValue(rows[row, column], columns[column]);
			}
		}

		private static object ToValue(object value, RFCTableColumn column)
		{
			switch (column.Type)
			{
				case RFCTYPE.ITAB:
					var table = new RFCTable(column.Name, column.NestedColumns);
					ToTable(value, table);
					return table;
				case RFCTYPE.STRUCTURE:
					var structure = new RFCStructure(column.NestedColumns);
					var values = (object[])value;
					for (int i = 0; i < values.Length; i++)
						structure[i] = ToValue(values[i], column.NestedColumns[i]);
					return structure;
				default:
					return XmlHelper.XmlPersistToScalar((string)value, column.Type);
			}
		}
	}
}
