// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls.
namespace Telerik.Windows.Documents.Spreadsheet.Model
{
    /// <summary>The cells of a <see cref="Worksheet"/>.</summary>
    public class Cells
    {
        private readonly Worksheet worksheet;

        internal Cells(Worksheet worksheet)
        {
            this.worksheet = worksheet;
        }

        public CellSelection this[CellIndex index]
        {
            get
            {
                return new CellSelection(this.worksheet, index);
            }
        }
    }
}
