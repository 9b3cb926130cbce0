/*
 * Declares choosing sheet names from an ExcelDataReader by a name pattern, filtering a list of
 * names by a pattern, matching a single name, and building an Excel file as a byte array.
 */
using ExcelDataReader;
using RENLAREL.Models.Excel;
using System.Collections.Generic;

namespace RENLAREL.Services.Excel
{
	public interface IExcelService
	{
		IEnumerable<string> SelectXlsSheets(IExcelDataReader reader, string xlsSheetNamePattern);
		IEnumerable<string> FilterSheets(IEnumerable<string> sheetNames, string namePattern);
		bool IsSheetNameMatched(string sheetName, string namePattern);
		byte[] CreateExcelFile(CreateExcelFileModel model);
	}
}
