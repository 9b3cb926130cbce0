// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls. An expression here wraps a value of NPOI's formula engine.
using NPOI.SS.Formula.Eval;

namespace Telerik.Windows.Documents.Spreadsheet.Expressions
{
    /// <summary>A value handed to or returned from a registered function.</summary>
    public abstract class RadExpression
    {
        internal RadExpression()
        {
        }

        /// <summary>The expression's value; arguments reach functions already evaluated, so this is their constant.</summary>
        public ConstantExpression GetValueAsConstantExpression()
        {
            return this.ToConstant();
        }

        internal abstract ConstantExpression ToConstant();

        /// <summary>The value in NPOI's formula engine.</summary>
        internal abstract ValueEval ToValueEval();

        /// <summary>Wraps an evaluated NPOI value (number, text, boolean, blank or error).</summary>
        internal static ConstantExpression FromValueEval(ValueEval value)
        {
            return value is ErrorEval error ? new ErrorExpression(error) : new ValueExpression(value);
        }
    }
}
