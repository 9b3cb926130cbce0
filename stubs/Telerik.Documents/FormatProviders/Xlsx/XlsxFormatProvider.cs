// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls. NPOI writes the .xlsx file.
using Telerik.Windows.Documents.Spreadsheet.Model;

namespace Telerik.Windows.Documents.Spreadsheet.FormatProviders.OpenXml.Xlsx
{
    /// <summary>Writes Excel 2007+ (.xlsx) files.</summary>
    public class XlsxFormatProvider : IBinaryWorkbookFormatProvider
    {
        public byte[] Export(Workbook workbook)
        {
            // Store each formula's current result in the file, as Excel does.
            FormulaResults.Store(workbook.Book, workbook.Evaluator);
            using (MemoryStream stream = new MemoryStream())
            {
                workbook.Book.Write(stream, true);
                return stream.ToArray();
            }
        }
    }
}
