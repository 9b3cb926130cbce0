// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls. The cells, formulas and their recalculation live in an NPOI workbook.
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Telerik.Windows.Documents.Spreadsheet.Expressions.Functions;

namespace Telerik.Windows.Documents.Spreadsheet.Model
{
    /// <summary>A spreadsheet document; its cells are held by an NPOI <see cref="XSSFWorkbook"/>.</summary>
    public class Workbook
    {
        private readonly Dictionary<string, ICellStyle> styles = new Dictionary<string, ICellStyle>();
        private IFormulaEvaluator evaluator;

        public Workbook()
        {
            this.Book = new XSSFWorkbook();
            // Functions registered with FunctionManager are found after NPOI's own ones.
            this.Book.AddToolPack(FunctionManager.Finder);
            this.Worksheets = new WorksheetCollection(this);
        }

        public WorksheetCollection Worksheets { get; }

        internal XSSFWorkbook Book { get; }

        internal IFormulaEvaluator Evaluator
        {
            get
            {
                return this.evaluator ??= this.Book.GetCreationHelper().CreateFormulaEvaluator();
            }
        }

        /// <summary>Forgets the formula results computed so far: a cell has changed.</summary>
        internal void OnCellChanged()
        {
            this.evaluator?.ClearAllCachedResultValues();
        }

        /// <summary>The one cell style of this workbook that carries <paramref name="formatString"/>.</summary>
        internal ICellStyle GetStyle(string formatString)
        {
            if (!this.styles.TryGetValue(formatString, out ICellStyle style))
            {
                style = this.Book.CreateCellStyle();
                style.DataFormat = this.Book.CreateDataFormat().GetFormat(formatString);
                this.styles.Add(formatString, style);
            }

            return style;
        }
    }
}
