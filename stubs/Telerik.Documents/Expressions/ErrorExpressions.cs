// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls.
using NPOI.SS.Formula.Eval;

namespace Telerik.Windows.Documents.Spreadsheet.Expressions
{
    /// <summary>The Excel error values.</summary>
    public static class ErrorExpressions
    {
        /// <summary>#NULL!</summary>
        public static readonly ErrorExpression NullError = new ErrorExpression(ErrorEval.NULL_INTERSECTION);
    }
}
