// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls.
namespace Telerik.Windows.Documents.Spreadsheet.Model
{
    /// <summary>The zero-based row and column of a cell.</summary>
    public class CellIndex
    {
        public CellIndex(int rowIndex, int columnIndex)
        {
            this.RowIndex = rowIndex;
            this.ColumnIndex = columnIndex;
        }

        internal int RowIndex { get; }

        internal int ColumnIndex { get; }
    }
}
