namespace RENLAREL.Models.Excel;

/// <summary>
/// Rows to write into a spreadsheet file (one column per key).
/// </summary>
public class CreateExcelFileModel
{
    public IReadOnlyCollection<IDictionary<string,object>> Data { get; set; }
    /// <summary>
    /// The Telerik workbook format provider (IBinaryWorkbookFormatProvider) that writes the file, e.g. an XlsxFormatProvider.
    /// </summary>
    public object FormatProvider { get; set; }

    /// <summary>
    /// Number format of date cells, e.g. "d.m.yyyy".
    /// </summary>
    public string DateTimeCellFormat { get; set; }
}
