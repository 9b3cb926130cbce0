// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// the ICellValue that CellSelection.GetValue returns; formula results come from NPOI's formula evaluator.
using NPOI.SS.Formula.Eval;
using NPOI.SS.UserModel;
using Telerik.Windows.Documents.Spreadsheet.Formatting;

namespace Telerik.Windows.Documents.Spreadsheet.Model
{
    /// <summary>The value of one cell (an empty cell when <c>cell</c> is null).</summary>
    internal class CellValue : ICellValue
    {
        private readonly Workbook workbook;
        private readonly ICell cell;

        internal CellValue(Workbook workbook, ICell cell)
        {
            this.workbook = workbook;
            this.cell = cell;
        }

        public string GetValueAsString(CellValueFormat format)
        {
            switch (this.cell?.CellType)
            {
                case CellType.Formula:
                    return "=" + this.cell.CellFormula;
                case CellType.Numeric:
                    return FormatHelper.FormatNumber(this.cell.NumericCellValue, format);
                case CellType.String:
                    return this.cell.StringCellValue;
                case CellType.Boolean:
                    return this.cell.BooleanCellValue ? "TRUE" : "FALSE";
                case CellType.Error:
                    return ErrorEval.GetText(this.cell.ErrorCellValue);
                default:
                    return string.Empty;
            }
        }

        public string GetResultValueAsString(CellValueFormat format)
        {
            if (this.cell?.CellType != CellType.Formula)
            {
                return this.GetValueAsString(format);
            }

            NPOI.SS.UserModel.CellValue result;
            try
            {
                result = this.workbook.Evaluator.Evaluate(this.cell);
            }
            catch (NotImplementedException)
            {
                // A function neither NPOI nor FunctionManager knows: Excel shows #NAME?.
                return ErrorEval.NAME_INVALID.ErrorString;
            }

            switch (result?.CellType)
            {
                case CellType.Numeric:
                    return FormatHelper.FormatNumber(result.NumberValue, format);
                case CellType.String:
                    return result.StringValue;
                case CellType.Boolean:
                    return result.BooleanValue ? "TRUE" : "FALSE";
                case CellType.Error:
                    return ErrorEval.GetText(result.ErrorValue);
                default:
                    return string.Empty;
            }
        }
    }
}
