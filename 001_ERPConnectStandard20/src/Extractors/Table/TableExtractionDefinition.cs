/*
 * Holds the settings of a table extraction (tables, joins, clauses, row limits, function module
 * name) and turns them into an extractor for an R3Connection. Function name, row limit, rows per
 * package, row offset and currency adjustment keep their default as a null backing field, which is
 * what gets written to JSON. NewExtractor asks TableFunction for a handler by name and falls back
 * to one built from the RFC function the connection creates. RunPreview and CountRows change
 * limits and selections only on a deep copy, leaving this definition as it was. Reading "tables"
 * from JSON merges into the existing Tables instead of replacing them.
 */
using ERPConnect;
using System;
using System.Collections.Generic;
using System.Linq;
using Wellano.Common;
using Wellano.Extractors.Common;
using Wellano.Json;
using Wellano.Logging;

namespace Wellano.Extractors.Table
{
	/// <summary>
	/// Definition of a table extraction.
	/// </summary>
	internal sealed class TableExtractionDefinition : JsonSerializableObject, IExtractionDefinition, IJsonSerializable, IDeepCopyable
	{
		/// <summary>
		/// Kept as null in rowsPerPackage; the RowsPerPackage getter returns this value when
		/// nothing else is stored.
		/// </summary>
		private const int DefaultRowsPerPackage = 50000;

		/// <summary>
		/// Static, so one value holds for all instances; NewExtractor(connection) passes it to
		/// TableFunction.New as the legacy flag.
		/// </summary>
		public static bool LegacySupport { get; set; }

		/// <summary>
		/// Technical name including joins (if any).
		/// </summary>
		public string TechnicalName
		{
			get
			{
				if (Tables == null || Tables.Count == 0)
					return null;

				if (1 == Tables.Count)
					return Tables[0].Name;

				// Only the first table's name is used, e.g. tables KNA1 and KNVV give "KNA1_JOIN".
				return $"{Tables[0].Name}_JOIN";
			}
		}

		/// <summary>
		/// Description including joins (if any).
		/// </summary>
		public string Description
		{
			get
			{
				if (Tables == null || Tables.Count == 0)
					return null;

				if (1 == Tables.Count)
					return Tables[0].Description;

				// E.g. descriptions "Customers" and "Sales" give "Join of tables Customers,
				// Sales".
				return "Join of tables " + string.Join(", ", Tables.Select(t => t.Description).ToArray());
			}
		}

		/// <summary>
		/// Passwords and other fields that are encrypted.
		/// Must be excluded from being CSV encoded.
		/// </summary>
		public HashSet<string> EncryptedColumns { get; set; }

		/// <summary>
		/// <inheritdoc cref="StringHelper.ToUpperTrimNull(string)"/>
		/// </summary>
		public string FunctionName
		{
			get
			{
				// A null backing field means default, reported as "RFC_READ_TABLE"; explicitly
				// setting "RFC_READ_TABLE" stores it, so IsDefaultFunctionName becomes false
				// although the getter returns the same text.
				return functionName ?? "RFC_READ_TABLE";
			}
			set
			{
				// The stored form is whatever StringHelper.ToUpperTrimNull returns, and that form
				// is what CountRows compares against "Z_THEO_READ_TABLE".
				value = StringHelper.ToUpperTrimNull(value);
				functionName = value;
			}
		}

		public bool IsDefaultFunctionName => functionName == null;

		private string functionName;

		public int RowLimit
		{
			get => rowLimit ?? 0;
			set
			{
				if (value < 0)
					throw new ArgumentOutOfRangeException(nameof(value), "must not be negative");

				// Zero is kept as null and read back as 0, e.g. 0 stores null and 500 stores 500.
				rowLimit = (value == 0 ? (int?)null : value);
			}
		}
		private int? rowLimit;

		public int RowsPerPackage
		{
			get => rowsPerPackage ?? DefaultRowsPerPackage;
			set
			{
				if (value < 0)
					throw new ArgumentOutOfRangeException(nameof(value), "must not be negative");

				// Only the default maps to null: setting 50000 stores null and reads back 50000,
				// while 0 is stored as 0 and not reset to the default.
				rowsPerPackage = (DefaultRowsPerPackage == value ? (int?)null : value);
			}
		}
		private int? rowsPerPackage;

		public int RowOffset
		{
			get => rowOffset ?? 0;
			set
			{
				if (value < 0)
					throw new ArgumentOutOfRangeException(nameof(value), "must not be negative");

				// Same mapping as RowLimit: 0 is stored as null and read back as 0.
				rowOffset = (value == 0 ? (int?)null : value);
			}
		}
		private int? rowOffset;

		public bool RunInBackgroundJob { get; set; }
		public int BackgroundJobTimeout { get; set; } = 180;
		public string WhereClause { get; set; }
		public string HavingClause { get; set; }
		public string OrderByClause { get; set; }
		/// <summary>
		/// Join multiple tables when <see cref="FunctionName"/> == 'Z_THEO_READ_TABLE'. Otherwise only uses the first table.
		/// </summary>
		public NamedList<Table> Tables { get; set; }
		/// <summary>
		/// Each Join is built with a reference to its owning definition; ObjectCopyDeep rebinds
		/// them to the copy.
		/// </summary>
		public IList<Join> Joins { get; set; }

		/// <summary>
		/// when set to true indicates that <see cref="Table.Fields"/> are updated with every request
		/// </summary>
		public bool UpdatesMetadata { get; private set; }

		public bool AdjustsCurrencyDecimals
		{
			get
			{
				return adjustsCurrencyDecimals ?? false;
			}
			set
			{
				// False is kept as null and true as true, so only an enabled setting is written as
				// a value to JSON.
				adjustsCurrencyDecimals = (value == false ? (bool?)null : true);
			}
		}
		private bool? adjustsCurrencyDecimals;

		public TableExtractionDefinition()
		{
		}

		public TableExtractionDefinition(Table table)
		{
			// Builds a definition with exactly one table.
			Tables = new NamedList<Table>()
			{
				table
			};
		}

		public TableExtractionDefinition(Table table, bool updatesMetadata) : this(table)
		{
			UpdatesMetadata = updatesMetadata;
		}

		/// <summary>
		/// Copy constructor. Does not instantiate new <see cref="Tables"/> or <see cref="Joins"/> collections, but copies the references.
		/// </summary>
		public TableExtractionDefinition(TableExtractionDefinition definition)
		{
			if (definition == null)
				throw new ArgumentNullException(nameof(definition));

			// References are shared, so changing a table or join through the copy also changes
			// this one.
			Tables = definition.Tables;
			Joins = definition.Joins;
			// Goes through the public setters, so default values map back to null again (e.g.
			// RowsPerPackage 50000 stores null).
			RowOffset = definition.RowOffset;
			RowLimit = definition.RowLimit;
			RowsPerPackage = definition.RowsPerPackage;
			WhereClause = definition.WhereClause;
			OrderByClause = definition.OrderByClause;
			// Copies the backing field directly, so a default function name stays default and
			// IsDefaultFunctionName is preserved.
			functionName = definition.functionName;
			UpdatesMetadata = definition.UpdatesMetadata;
			HavingClause = definition.HavingClause;
			RunInBackgroundJob = definition.RunInBackgroundJob;
			BackgroundJobTimeout = definition.BackgroundJobTimeout;
			adjustsCurrencyDecimals = definition.adjustsCurrencyDecimals;
			EncryptedColumns = definition.EncryptedColumns;
		}

		public Table GetSingleTable()
		{
			IList<Table> ourTables = Tables;
			if (ourTables == null)
				throw new InvalidOperationException("no table selected");

			// An empty list also lands here and gets the join message.
			if (1 != ourTables.Count)
				throw new InvalidOperationException("Joining tables is only supported when using Z_THEO_READ_TABLE function module");

			return ourTables[0];
		}

		public IEnumerable<TableField> GetSelectedFields()
		{
			IList<Table> theTables = Tables;
			if (theTables == null)
				yield break;

			var tablesCount = theTables.Count;

			// Yields tables in list order and, within each, the selected fields in that table's
			// order.
			for (var tablesIndex = 0; tablesCount > tablesIndex; tablesIndex++)
			{
				Table theTable = theTables[tablesIndex];

				foreach (TableField theField in theTable.GetSelectedFields())
					yield return theField;
			}
		}

		public IEnumerable<ResultColumn> NewResultColumns(ColumnNameConverter columnNameConverter)
		{
			IEnumerable<TableField> fields = GetSelectedFields();
			// Select is deferred, so AdjustsCurrencyDecimals is read when the result is
			// enumerated, not when this is called.
			return fields.Select(f => f.NewResultColumn(columnNameConverter, AdjustsCurrencyDecimals));
		}

		/// <summary>
		/// Retrieves field definitions for every <see cref="Tables"/> element.
		/// </summary>
		public void RefreshMetadata(R3Connection connection)
		{
			if (Tables == null)
				return;

			foreach (Table ourTable in Tables)
			{
				// A fresh Table is filled from the dictionary and merged into the existing one, so
				// the fields are reconciled by Table.Merge rather than replaced outright.
				Table recentTable = new Table(ourTable.Name);
				// Passing false means fields fetched here arrive unselected.
				recentTable.RetrieveAllFields(connection, false);
				ourTable.Merge(recentTable);
			}
		}

		public IExtractor NewExtractor(R3Connection connection)
		{
			return NewExtractor(connection, LegacySupport);
		}

		private IExtractor NewExtractor(R3Connection connection, bool legacyEnabled)
		{
			if (connection == null)
				throw new ArgumentNullException(nameof(connection));

			// First attempt by name; a null result sends it to the fallback below.
			TableFunction functionModule = TableFunction.New(connection, FunctionName, legacyEnabled);

			if (functionModule == null)
			{
				// Fallback: creates the RFC function on the connection and lets TableFunction.New
				// judge it from that function.
				RFCFunction gRFC = connection.CreateFunction(FunctionName);
				functionModule = TableFunction.New(gRFC, legacyEnabled);
			}

			if (functionModule == null)
				throw new InvalidOperationException($"Function module '{FunctionName}' not supported");

			return functionModule.NewExtractor(connection, this);
		}

		public IExtractor NewExtractorLegacy(R3Connection connection)
		{
			return this.NewExtractor(connection, true);
		}

		public IResultTable RunPreview(R3Connection connection, LoggerBase loggerBase)
		{
			// Works on a deep copy so the preview limits do not change this definition.
			TableExtractionDefinition copy = this.CopyDeep();

			// E.g. RowLimit 0 (no limit) or 5000 becomes 1000, while 300 stays 300.
			if (1000 < copy.RowLimit || copy.RowLimit == 0)
			{
				copy.rowLimit = 1000;
			}

			// Fetches the whole preview in one package, e.g. 1000 rows per package for a 1000-row
			// limit.
			copy.RowsPerPackage = copy.RowLimit;

			IResultTable workTable = null;
			// The callback overwrites workTable on each call, so the last table passed is
			// returned, or null if none was.
			copy.NewExtractor(connection)
				.Run(t => workTable = t, loggerBase);

			return workTable;
		}


		/// <summary>
		/// Estimates number of records in the table using the function module 'EM_GET_NUMBER_OF_ENTRIES'.
		/// The number is an estimate only, and should not be used other than for general planning purposes. It is not an exact number!
		/// </summary>
		/// <remarks>
		/// Restrictions: This function module is no longer officially supported by SAP. However, it is sufficiently accurate in most cases.
		/// </remarks>
		public int EstimateRowsCount(R3Connection connection)
		{
			if (Tables == null || Tables.Count == 0)
				throw new InvalidOperationException("No tables added");

			RFCFunction countFunction = connection.CreateFunction("EM_GET_NUMBER_OF_ENTRIES");

			RFCTable inputTable = ((RFCTable)countFunction.Tables["IT_TABLES"]);
			// Only the first table's name is sent; joins and other tables are ignored.
			inputTable.AddRow()["TABNAME"] = Tables[0].Name;

			countFunction.Execute();

			// TABROWS is read from the same input row after Execute; a negative value is treated
			// as an error code.
			int rowsCount = (int)inputTable.Rows[0]["TABROWS"];

			if (0 > rowsCount)
				throw new ERPException($"Function Module 'EM_GET_NUMBER_OF_ENTRIES' returned error code: '{rowsCount}'");
			return rowsCount;
		}


		/// <summary>
		/// Executes a COUNT statement, which does not respect <see cref="TableExtractionDefinition.WhereClause"/> nor <see cref="TableField.IsSelected"/>.
		/// </summary>
		public int CountRows(R3Connection connection, LoggerBase logger = null)
		{
			if (!"Z_THEO_READ_TABLE".Equals(FunctionName))
				throw new InvalidOperationException("Can only count rows when using /THEO/READ_TABLE");

			int rowCount = 0;

			// Deselecting fields and setting COUNT happen on a deep copy, leaving this
			// definition's selection intact.
			TableExtractionDefinition copy = this.CopyDeep();

			foreach (Table aTable in copy.Tables)
			{
				foreach (TableField aField in aTable.Fields)
				{
					aField.IsSelected = false;
				}
			}

			// COUNT goes on the first field of the first table; with no fields, 0 is returned
			// without calling SAP.
			var firstField = copy.Tables.FirstOrDefault()?.Fields.FirstOrDefault();
			if (firstField == null)
			{
				return 0;
			}

			firstField.IsSelected = true;
			firstField.AggregateFunction = AggregateFunction.COUNT;

			copy.NewExtractor(connection)
				.Run(
					resultTable =>
					{
						// The count is taken from column 0 of the first result row.
						resultTable.SelectedRowIndex = 0;
						rowCount = (int)resultTable.GetValue(0);
					},
					logger
				);

			return rowCount;
		}

		/// <summary>
		/// Reorders our tables to follow theirs. E.g. ours [A,B], theirs [B,C]: index 0 finds B at
		/// 1, merges it and swaps to [B,A]; index 1 inserts C to give [B,C,A]. Tables missing from
		/// theirs are kept, after the matched ones.
		/// </summary>
		private void MergeTables(NamedList<Table> theirTables)
		{
			NamedList<Table> ourTables = Tables;
			if (ourTables == null)
			{
				// With no tables of our own, their list is taken as is, even when empty.
				Tables = theirTables;
				return;
			}

			if (theirTables == null || theirTables.Count == 0)
				return;

			int theirTablesCount = theirTables.Count;
			for (var tableIndex = 0; theirTablesCount > tableIndex; tableIndex++)
			{
				Table theirTable = theirTables[tableIndex];

				if (ourTables.TryGetIndex(theirTable.Name, out int index))
				{
					//their table already known to us!
					ourTables[index].Merge(theirTable);

					if (tableIndex != index)
						ourTables.SwitchPlaces(tableIndex, index);
				}
				else if (ourTables.Count > tableIndex)
				{
					ourTables.Insert(tableIndex, theirTable);
				}
				else
				{
					ourTables.Add(theirTable);
				}
			}
		}

		protected override void ReadJsonProperty(JsonReader reader, string member)
		{
			switch (member)
			{
				case "functionName":
					// Values go through the setters, so normalization applies and a negative
					// rowLimit or rowsPerPackage in JSON throws.
					FunctionName = reader.ReadString();
					break;
				case "rowLimit":
					RowLimit = reader.ReadInt32();
					break;
				case "rowsPerPackage":
					RowsPerPackage = reader.ReadInt32();
					break;
				case "whereClause":
					WhereClause = reader.ReadString();
					break;
				case "havingClause":
					HavingClause = reader.ReadString();
					break;
				case "tables":
					NamedList<Table> newTables = new NamedList<Table>();
					reader.AddObjects(newTables);
					// Merging keeps table objects already held by this definition, along with
					// their field state.
					MergeTables(newTables);
					break;
				case "joins":
					// Each Join is given this definition as its owner.
					Joins = reader.ReadObjects(() => new Join(this));
					break;
				case "runInBackgroundJob":
					RunInBackgroundJob = reader.ReadBoolean();
					break;
				case "backgroundJobTimeout":
					BackgroundJobTimeout = reader.ReadInt32();
					break;
				case "adjustsCurrencyDecimals":
					AdjustsCurrencyDecimals = reader.ReadBoolean();
					break;
				default:
					base.ReadJsonProperty(reader, member);
					break;
			}
		}
		protected override void WriteJsonFields(JsonWriter writer)
		{
			base.WriteJsonFields(writer);

			// Backing fields are written, so unset defaults appear as null.
			writer.Write("functionName", functionName);
			writer.Write("rowLimit", rowLimit);
			writer.Write("rowsPerPackage", rowsPerPackage);
			writer.Write("whereClause", WhereClause);
			writer.Write("havingClause", HavingClause);
			writer.Write("runInBackgroundJob", RunInBackgroundJob);
			writer.Write("backgroundJobTimeout", BackgroundJobTimeout);
			writer.Write("adjustsCurrencyDecimals", adjustsCurrencyDecimals);
			writer.Write("tables", Tables?.Cast<IJsonSerializable>());
			writer.Write("joins", Joins?.Cast<IJsonSerializable>());
		}

		/// <summary>
		/// Unlike the copy constructor, tables are deep copied and joins rebuilt against the copy;
		/// functionName is copied as a field so default stays default.
		/// </summary>
		public object ObjectCopyDeep()
		{
			TableExtractionDefinition copy = new TableExtractionDefinition()
			{
				functionName = this.functionName.CopyDeep(),
				HavingClause = this.HavingClause.CopyDeep(),
				OrderByClause = this.OrderByClause.CopyDeep(),
				RowLimit = this.RowLimit,
				RowOffset = this.RowOffset,
				RowsPerPackage = this.RowsPerPackage,
				Tables = this.Tables.CopyDeep(),
				UpdatesMetadata = this.UpdatesMetadata,
				WhereClause = this.WhereClause.CopyDeep(),
				RunInBackgroundJob = this.RunInBackgroundJob,
				BackgroundJobTimeout = this.BackgroundJobTimeout,
				AdjustsCurrencyDecimals = this.AdjustsCurrencyDecimals,
			};

			if (this.Joins != null)
			{
				copy.Joins = new List<Join>(this.Joins.Count);
				foreach (Join aJoin in this.Joins)
				{
					// Each copied join points to the new definition instead of this one.
					copy.Joins.Add(aJoin.CopyDeepAndUpdateReferences(copy));
				}
			}

			return copy;
		}
	}
}
