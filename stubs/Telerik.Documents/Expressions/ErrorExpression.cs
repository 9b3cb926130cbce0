// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls.
using NPOI.SS.Formula.Eval;

namespace Telerik.Windows.Documents.Spreadsheet.Expressions
{
    /// <summary>An error value such as #DIV/0! or #NULL!.</summary>
    public class ErrorExpression : ConstantExpression
    {
        private readonly ErrorEval error;

        internal ErrorExpression(ErrorEval error)
        {
            this.error = error;
        }

        internal override ValueEval ToValueEval()
        {
            return this.error;
        }
    }
}
