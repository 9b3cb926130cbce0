using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

using Wellano.Common;
using Wellano.Extractors.Table;

namespace ERPConnect.Utils
{
	/// <summary>
	/// Reads rows of an SAP table or view with RFC_READ_TABLE (or the function module named by
	/// <see cref="R3Connection.ReadTableFunctionName"/>, which has the same interface).
	/// </summary>
	public class ReadTable
	{
		/// <summary>
		/// Handles one package of rows when <see cref="RaiseIncomingPackageEvent"/> is set.
		/// </summary>
		public delegate void OnIncomingPackage(ReadTable sender, DataTable packageResult);

		/// <summary>
		/// Raised for each package of rows when <see cref="RaiseIncomingPackageEvent"/> is set; <see cref="Result"/> then stays empty.
		/// </summary>
		public event OnIncomingPackage IncomingPackage;

		private const int DataLineLength = 512;

		private readonly R3Connection connection;

		public ReadTable(R3Connection connection)
		{
			this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
		}

		private string tableName = string.Empty;

		public string TableName
		{
			get { return tableName; }
			set { tableName = value?.Trim().ToUpperInvariant() ?? string.Empty; }
		}

		/// <summary>
		/// The WHERE clause in ABAP Open SQL syntax, without the word WHERE.
		/// </summary>
		public string WhereClause { get; set; } = string.Empty;

		/// <summary>
		/// The most rows to read; 0 reads all.
		/// </summary>
		public int RowCount { get; set; }

		/// <summary>
		/// The number of rows read per call; 0 reads all rows in one call.
		/// </summary>
		public int PackageSize { get; set; }

		public bool RaiseIncomingPackageEvent { get; set; }

		/// <summary>
		/// The fields to read (all fields if none are added), and after <see cref="Run"/> their descriptions.
		/// </summary>
		public List<ReadTableField> Fields { get; } = new List<ReadTableField>();

		/// <summary>
		/// The rows read (one string column per field).
		/// </summary>
		public DataTable Result { get; private set; } = new DataTable();

		public void AddField(string fieldName)
		{
			if (string.IsNullOrWhiteSpace(fieldName))
				throw new ArgumentException("cannot be null or empty", nameof(fieldName));
			Fields.Add(new ReadTableField(fieldName));
		}

		/// <summary>
		/// Replaces <see cref="Fields"/> by all fields of the table, read from the data dictionary (DDIF_FIELDINFO_GET).
		/// </summary>
		public void RetrieveAllFieldsOfTable()
		{
			CheckTableName();
			int factor = connection.IsUnicode ? 2 : 1;
			var fieldInfo = new RFCFunction(connection, "DDIF_FIELDINFO_GET");
			fieldInfo.Exports.Add("TABNAME", RFCTYPE.CHAR, 30 * factor, 0, TableName);
			fieldInfo.Exports.Add("LANGU", RFCTYPE.CHAR, 1 * factor, 0, SapLanguageKey.GetOneCharKey(connection.Language));
			var dfies = new RFCTableColumnCollection();
			dfies.Add("FIELDNAME", 30 * factor, 0, RFCTYPE.CHAR, 30 * factor);
			dfies.Add("LENG", 6 * factor, 0, RFCTYPE.NUM, 161 * factor);
			dfies.Add("OUTPUTLEN", 6 * factor, 0, RFCTYPE.NUM, 173 * factor);
			dfies.Add("DECIMALS", 6 * factor, 0, RFCTYPE.NUM, 179 * factor);
			dfies.Add("INTTYPE", 1 * factor, 0, RFCTYPE.CHAR, 189 * factor);
			dfies.Add("FIELDTEXT", 60 * factor, 0, RFCTYPE.CHAR, 341 * factor);
			dfies.RowLength = 527 * factor;
			fieldInfo.Tables.Add(new RFCTable("DFIES_TAB", dfies));
			fieldInfo.Execute();

			Fields.Clear();
			foreach (RFCStructure row in fieldInfo.Tables["DFIES_TAB"].Rows)
			{
				string fieldName = row["FIELDNAME"].ToString().Trim();
				if (fieldName.Length == 0 || fieldName[0] == '.')
					continue;
				Fields.Add(new ReadTableField(fieldName)
				{
					ABAPType = row["INTTYPE"].ToString().Trim(),
					FieldText = row["FIELDTEXT"].ToString().Trim(),
					Length = ParseInt(row["LENG"]),
					Decimals = ParseInt(row["DECIMALS"]),
				});
			}
		}

		/// <summary>
		/// Reads the rows into <see cref="Result"/>, or package by package into <see cref="IncomingPackage"/>.
		/// </summary>
		public void Run()
		{
			CheckTableName();
			Result = new DataTable(TableName);
			int rowsRead = 0;
			while (true)
			{
				int rowsWanted = PackageSize > 0 ? PackageSize : 0;
				if (RowCount > 0)
				{
					int rowsLeft = RowCount - rowsRead;
					if (rowsLeft <= 0)
						break;
					rowsWanted = rowsWanted == 0 ? rowsLeft : Math.Min(rowsWanted, rowsLeft);
				}

				DataTable package = ReadPackage(rowsRead, rowsWanted);
				int packageRows = package.Rows.Count;
				rowsRead += packageRows;
				if (RaiseIncomingPackageEvent && IncomingPackage != null)
				{
					if (packageRows > 0)
						IncomingPackage(this, package);
					if (Result.Columns.Count == 0)
						Result = package.Clone();
				}
				else
				{
					Result.Merge(package);
				}
				if (PackageSize <= 0 || packageRows < PackageSize)
					break;
			}
		}

		private DataTable ReadPackage(int rowSkips, int rowCount)
		{
			int factor = connection.IsUnicode ? 2 : 1;
			var function = new RFCFunction(connection, connection.ReadTableFunctionName);
			function.Exports.Add("QUERY_TABLE", RFCTYPE.CHAR, 30 * factor, 0, TableName);
			function.Exports.Add("DELIMITER", RFCTYPE.CHAR, 1 * factor, 0, " ");
			function.Exports.Add("NO_DATA", RFCTYPE.CHAR, 1 * factor, 0, " ");
			function.Exports.Add("ROWSKIPS", RFCTYPE.INT, 4, 0, rowSkips);
			function.Exports.Add("ROWCOUNT", RFCTYPE.INT, 4, 0, rowCount);
			function.Tables.Add(new RFCTable("OPTIONS", new RFCTableColumnCollection { { "TEXT", 72 * factor, RFCTYPE.CHAR } }));
			function.Tables.Add(new RFCTable("FIELDS", new RFCTableColumnCollection
			{
				{ "FIELDNAME", 30 * factor, RFCTYPE.CHAR },
				{ "OFFSET", 6 * factor, RFCTYPE.NUM },
				{ "LENGTH", 6 * factor, RFCTYPE.NUM },
				{ "TYPE", 1 * factor, RFCTYPE.CHAR },
				{ "FIELDTEXT", 60 * factor, RFCTYPE.CHAR },
			}));
			function.Tables.Add(new RFCTable("DATA", new RFCTableColumnCollection { { "WA", DataLineLength * factor, RFCTYPE.CHAR } }));

			if (!string.IsNullOrWhiteSpace(WhereClause))
				RfcReadTableBaseFunction.SetWhereClause(function.Tables["OPTIONS"].Rows, WhereClause);
			foreach (ReadTableField field in Fields)
				function.Tables["FIELDS"].AddRow()["FIELDNAME"] = field.FieldName;

			function.Execute();

			var fields = new List<ReadTableField>();
			foreach (RFCStructure row in function.Tables["FIELDS"].Rows)
			{
				string fieldName = row["FIELDNAME"].ToString().Trim();
				var field = Fields.Find(f => f.FieldName == fieldName) ?? new ReadTableField(fieldName);
				field.Offset = ParseInt(row["OFFSET"]);
				field.Length = ParseInt(row["LENGTH"]);
				field.ABAPType = row["TYPE"].ToString().Trim();
				field.FieldText = row["FIELDTEXT"].ToString().Trim();
				fields.Add(field);
			}
			Fields.Clear();
			Fields.AddRange(fields);

			var package = new DataTable(TableName);
			foreach (ReadTableField field in fields)
				package.Columns.Add(field.FieldName, typeof(string));
			foreach (RFCStructure row in function.Tables["DATA"].Rows)
			{
				string line = row["WA"].ToString();
				var values = new object[fields.Count];
				for (int i = 0; i < fields.Count; i++)
					values[i] = Cut(line, fields[i].Offset, fields[i].Length);
				package.Rows.Add(values);
			}
			return package;
		}

		private static string Cut(string line, int offset, int length)
		{
			if (offset >= line.Length)
				return string.Empty;
			return line.Substring(offset, Math.Min(length, line.Length - offset)).TrimEnd();
		}

		private static int ParseInt(object value)
		{
			return int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : 0;
		}

		private void CheckTableName()
		{
			if (string.IsNullOrEmpty(TableName))
				throw new InvalidOperationException("TableName is empty");
		}
	}
}
