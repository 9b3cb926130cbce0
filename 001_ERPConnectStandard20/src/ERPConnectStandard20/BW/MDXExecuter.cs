using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace ERPConnect.BW
{
	/// <summary>
	/// Runs an MDX statement on a BW system through the OLAP BAPIs (BAPI_MDDATASET_*, or RSR_MDX_* with
	/// <see cref="UseNewOlapBapis"/>) and returns the result flat: one column per dimension of the row axis,
	/// one column per tuple of the column axis.
	/// </summary>
	public class MDXExecuter
	{
		/// <summary>
		/// Handles one package of result rows.
		/// </summary>
		public delegate void OnIncomingPackage(MDXExecuter sender, DataTable packageResult);

		/// <summary>
		/// Raised for each package of rows when <see cref="PackageSize"/> is above 0.
		/// </summary>
		public event OnIncomingPackage IncomingPackage;

		private readonly R3Connection connection;

		public MDXExecuter(R3Connection connection)
		{
			this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
		}

		public string MDX { get; set; } = string.Empty;

		public bool UseNewOlapBapis { get; set; }

		/// <summary>
		/// Use the formatted value of each cell instead of its value.
		/// </summary>
		public bool UseFormattedValue { get; set; }

		/// <summary>
		/// Rows per package; 0 reads all cells at once.
		/// </summary>
		public int PackageSize { get; set; }

		public DataTable Result { get; private set; } = new DataTable();

		private string Prefix
		{
			get { return UseNewOlapBapis ? "RSR_MDX_" : "BAPI_MDDATASET_"; }
		}

		public void Execute()
		{
			if (string.IsNullOrWhiteSpace(MDX))
				throw new InvalidOperationException("MDX is empty");

			RFCFunction create = connection.CreateFunction(Prefix + "CREATE_OBJECT");
			var commandText = create.Tables["COMMAND_TEXT"];
			for (int start = 0; start < MDX.Length; start += 72)
				commandText.AddRow()[0] = MDX.Substring(start, Math.Min(72, MDX.Length - start));
			create.Execute();
			CheckReturn(create);
			string dataset = create.Imports["DATASET"].ParamValue.ToString();
			try
			{
				RFCFunction select = CreateForDataset("SELECT_DATA", dataset);
				select.Execute();
				CheckReturn(select);

				RFCFunction axisData = CreateForDataset("GET_AXIS_DATA", dataset);
				axisData.Execute();
				CheckReturn(axisData);

				var columnTuples = new SortedDictionary<int, string>();
				var rowTuples = new SortedDictionary<int, List<string>>();
				var rowDimensions = new List<string>();
				foreach (RFCStructure row in axisData.Tables["AXIS_DATA"].Rows)
				{
					int axis = ToInt(row["AXIS"]);
					int tuple = ToInt(row["TPL_ORD"]);
					string caption = row["CAPTION"].ToString().Trim();
					if (axis == 0)
					{
						columnTuples[tuple] = columnTuples.TryGetValue(tuple, out string existing) ? existing + " " + caption : caption;
					}
					else
					{
						if (!rowTuples.TryGetValue(tuple, out List<string> values))
							rowTuples[tuple] = values = new List<string>();
						if (tuple == 0 || rowDimensions.Count == values.Count)
						{
							string dimension = row["CHANM"].ToString().Trim();
							if (rowTuples.Count == 1)
								rowDimensions.Add(dimension);
						}
						values.Add(caption);
					}
				}

				var template = new DataTable();
				foreach (string dimension in rowDimensions)
					template.Columns.Add(UniqueName(template, dimension), typeof(string));
				foreach (string column in columnTuples.Values)
					template.Columns.Add(UniqueName(template, column), typeof(string));

				Result = template.Clone();
				int columnCount = Math.Max(columnTuples.Count, 1);
				int rowCount = Math.Max(rowTuples.Count, 1);
				int packageSize = PackageSize > 0 ? PackageSize : rowCount;
				for (int firstRow = 0; firstRow < rowCount; firstRow += packageSize)
				{
					int lastRow = Math.Min(rowCount, firstRow + packageSize) - 1;
					string[] cells = ReadCells(dataset, firstRow * columnCount, (lastRow + 1) * columnCount - 1);
					DataTable package = template.Clone();
					for (int rowIndex = firstRow; rowIndex <= lastRow; rowIndex++)
					{
						var values = new List<object>();
						if (rowTuples.TryGetValue(rowIndex, out List<string> dimensionValues))
							values.AddRange(dimensionValues);
						while (values.Count < rowDimensions.Count)
							values.Add(string.Empty);
						for (int columnIndex = 0; columnIndex < columnTuples.Count; columnIndex++)
							values.Add(cells[(rowIndex - firstRow) * columnCount + columnIndex]);
						package.Rows.Add(values.GetRange(0, template.Columns.Count).ToArray());
					}
					if (PackageSize > 0)
						IncomingPackage?.Invoke(this, package);
					Result.Merge(package);
				}
			}
			finally
			{
				RFCFunction delete = CreateForDataset("DELETE_OBJECT", dataset);
				delete.Execute();
			}
		}

		private string[] ReadCells(string dataset, int firstOrdinal, int lastOrdinal)
		{
			var result = new string[lastOrdinal - firstOrdinal + 1];
			for (int i = 0; i < result.Length; i++)
				result[i] = string.Empty;
			RFCFunction cellData = CreateForDataset("GET_CELL_DATA", dataset);
			cellData.Exports["START_ORDINAL"].ParamValue = firstOrdinal;
			cellData.Exports["END_ORDINAL"].ParamValue = lastOrdinal;
			cellData.Execute();
			CheckReturn(cellData);
			foreach (RFCStructure row in cellData.Tables["CELL_DATA"].Rows)
			{
				int index = ToInt(row["CELL_ORDINAL"]) - firstOrdinal;
				if (index >= 0 && index < result.Length)
					result[index] = (UseFormattedValue ? row["FORMATTED_VALUE"] : row["VALUE"]).ToString().Trim();
			}
			return result;
		}

		private RFCFunction CreateForDataset(string operation, string dataset)
		{
			RFCFunction function = connection.CreateFunction(Prefix + operation);
			function.Exports["DATASET"].ParamValue = dataset;
			return function;
		}

		private static void CheckReturn(RFCFunction function)
		{
			if (!function.Imports.Contains("RETURN"))
				return;
			RFCStructure bapiReturn = function.Imports["RETURN"].ToStructure();
			string type = bapiReturn["TYPE"].ToString().Trim();
			if (type == "E" || type == "A")
				throw new ERPException(function.Name + ": " + bapiReturn["MESSAGE"].ToString().Trim());
		}

		private static string UniqueName(DataTable table, string name)
		{
			if (string.IsNullOrEmpty(name))
				name = "Column";
			string result = name;
			for (int i = 1; table.Columns.Contains(result); i++)
				result = name + "_" + i.ToString(CultureInfo.InvariantCulture);
			return result;
		}

		private static int ToInt(object value)
		{
			return Convert.ToInt32(value.ToString().Trim(), CultureInfo.InvariantCulture);
		}
	}
}
