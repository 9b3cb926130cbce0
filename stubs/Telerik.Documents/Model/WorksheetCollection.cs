// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls.
namespace Telerik.Windows.Documents.Spreadsheet.Model
{
    /// <summary>The worksheets of a <see cref="Workbook"/>.</summary>
    public class WorksheetCollection
    {
        private readonly Workbook workbook;

        internal WorksheetCollection(Workbook workbook)
        {
            this.workbook = workbook;
        }

        /// <summary>Adds a worksheet named Sheet1, Sheet2, ... in the order they are added.</summary>
        public Worksheet Add()
        {
            string name = "Sheet" + (this.workbook.Book.NumberOfSheets + 1);
            return new Worksheet(this.workbook, this.workbook.Book.CreateSheet(name));
        }
    }
}
