// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// a number, text, boolean or blank constant (RadSpreadProcessing has one class for each).
using NPOI.SS.Formula.Eval;

namespace Telerik.Windows.Documents.Spreadsheet.Expressions
{
    /// <summary>A constant that is not an error.</summary>
    internal sealed class ValueExpression : ConstantExpression
    {
        private readonly ValueEval value;

        internal ValueExpression(ValueEval value)
        {
            this.value = value;
        }

        internal override ValueEval ToValueEval()
        {
            return this.value;
        }
    }
}
