// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls.
namespace Telerik.Windows.Documents.Spreadsheet.Model
{
    /// <summary>The value of a cell: a number, text, boolean, formula or nothing.</summary>
    public interface ICellValue
    {
        /// <summary>The value as the cell holds it, formatted; a formula is given as its text ("=A1*3").</summary>
        string GetValueAsString(CellValueFormat format);

        /// <summary>The value formatted; for a formula, its recalculated result.</summary>
        string GetResultValueAsString(CellValueFormat format);
    }
}
