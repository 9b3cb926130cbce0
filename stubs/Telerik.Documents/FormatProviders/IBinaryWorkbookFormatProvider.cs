// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls.
using Telerik.Windows.Documents.Spreadsheet.Model;

namespace Telerik.Windows.Documents.Spreadsheet.FormatProviders
{
    /// <summary>Writes a workbook as the bytes of a spreadsheet file.</summary>
    public interface IBinaryWorkbookFormatProvider
    {
        byte[] Export(Workbook workbook);
    }
}
