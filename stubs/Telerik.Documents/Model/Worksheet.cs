// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls.
using NPOI.SS.UserModel;

namespace Telerik.Windows.Documents.Spreadsheet.Model
{
    /// <summary>A worksheet of a <see cref="Workbook"/>, held by an NPOI sheet.</summary>
    public class Worksheet : IDisposable
    {
        internal Worksheet(Workbook workbook, ISheet sheet)
        {
            this.Workbook = workbook;
            this.Sheet = sheet;
            this.Cells = new Cells(this);
        }

        public Cells Cells { get; }

        internal Workbook Workbook { get; }

        internal ISheet Sheet { get; }

        /// <summary>
        /// Nothing to free: the cells belong to the workbook, which format providers still export
        /// after the worksheet is disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
