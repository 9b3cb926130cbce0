// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// stores the formulas' results in a workbook before NPOI writes it.
using NPOI.SS.UserModel;

namespace Telerik.Windows.Documents.Spreadsheet.FormatProviders
{
    /// <summary>Computes every formula of a workbook so that the file carries its result, as Excel's files do.</summary>
    internal static class FormulaResults
    {
        internal static void Store(IWorkbook book, IFormulaEvaluator evaluator)
        {
            foreach (ISheet sheet in book)
            {
                foreach (IRow row in sheet)
                {
                    foreach (ICell cell in row)
                    {
                        if (cell.CellType != CellType.Formula)
                        {
                            continue;
                        }

                        try
                        {
                            evaluator.EvaluateFormulaCell(cell);
                        }
                        catch (NotImplementedException)
                        {
                            // A function NPOI does not know: the formula is written without a result (Excel shows #NAME?).
                        }
                    }
                }
            }
        }
    }
}
