using ExcelDataReader;
using RENLAREL.Models.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Telerik.Windows.Documents.Spreadsheet.FormatProviders;
using Telerik.Windows.Documents.Spreadsheet.Model;

namespace RENLAREL.Services.Excel
{
	/// <summary>
	/// Picks worksheets of spreadsheet files by name pattern and writes rows into new spreadsheet files.
	/// </summary>
	public class ExcelService : IExcelService
	{
		private const string TextFormat = "@";

		/// <summary>
		/// Names of the reader's worksheets that match the pattern, in file order.
		/// </summary>
		public IEnumerable<string> SelectXlsSheets(IExcelDataReader reader, string xlsSheetNamePattern)
		{
			ArgumentNullException.ThrowIfNull(reader);

			var sheetNames = new List<string>();
			reader.Reset();
			do
			{
				sheetNames.Add(reader.Name);
			}
			while (reader.NextResult());

			return FilterSheets(sheetNames, xlsSheetNamePattern).ToList();
		}

		public IEnumerable<string> FilterSheets(IEnumerable<string> sheetNames, string namePattern)
		{
			return (sheetNames ?? Enumerable.Empty<string>()).Where(sheetName => IsSheetNameMatched(sheetName, namePattern));
		}

		/// <summary>
		/// Whether the sheet name matches the pattern, ignoring case: '*' stands for any characters, '?' for one;
		/// an empty pattern matches every sheet.
		/// </summary>
		public bool IsSheetNameMatched(string sheetName, string namePattern)
		{
			if (string.IsNullOrWhiteSpace(namePattern))
			{
				return true;
			}

			if (sheetName == null)
			{
				return false;
			}

			var regex = "^" + Regex.Escape(namePattern.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";

			return Regex.IsMatch(sheetName.Trim(), regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		}

		/// <summary>
		/// Writes a header row (the column names) and one row per data row into a new workbook and exports it with
		/// the model's format provider. Texts stay texts, dates get the model's date format.
		/// </summary>
		public byte[] CreateExcelFile(CreateExcelFileModel model)
		{
			ArgumentNullException.ThrowIfNull(model);
			if (model.FormatProvider is not IBinaryWorkbookFormatProvider formatProvider)
			{
				throw new ArgumentException("The format provider must be a binary workbook format provider.", nameof(model));
			}

			var rows = model.Data ?? Array.Empty<IDictionary<string, object>>();
			var columns = rows.SelectMany(row => row.Keys).Distinct().ToList();

			var workbook = new Workbook();
			var worksheet = workbook.Worksheets.Add();

			for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
			{
				SetCell(worksheet.Cells[new CellIndex(0, columnIndex)], columns[columnIndex], model.DateTimeCellFormat);
			}

			var rowIndex = 1;
			foreach (var row in rows)
			{
				for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
				{
					if (row.TryGetValue(columns[columnIndex], out var value))
					{
						SetCell(worksheet.Cells[new CellIndex(rowIndex, columnIndex)], value, model.DateTimeCellFormat);
					}
				}

				rowIndex++;
			}

			return formatProvider.Export(workbook);
		}

		private static void SetCell(CellSelection cell, object value, string dateTimeCellFormat)
		{
			switch (value)
			{
				case null:
				case DBNull:
					return;
				case DateTime dateTime:
					cell.SetValue(dateTime);
					if (!string.IsNullOrEmpty(dateTimeCellFormat))
					{
						cell.SetFormat(new CellValueFormat(dateTimeCellFormat));
					}

					return;
				case DateTimeOffset dateTimeOffset:
					SetCell(cell, dateTimeOffset.DateTime, dateTimeCellFormat);
					return;
				case bool boolean:
					cell.SetValue(boolean);
					return;
				case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
					cell.SetValue(Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture));
					return;
				default:
					cell.SetFormat(new CellValueFormat(TextFormat));
					cell.SetValue(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
					return;
			}
		}
	}
}
