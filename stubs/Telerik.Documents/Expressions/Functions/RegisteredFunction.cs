// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// runs a function registered with FunctionManager inside NPOI's formula engine.
using NPOI.SS.Formula;
using NPOI.SS.Formula.Eval;
using NPOI.SS.Formula.Functions;

namespace Telerik.Windows.Documents.Spreadsheet.Expressions.Functions
{
    /// <summary>Calls the <see cref="FunctionWithArguments"/> registered under a name from an NPOI formula.</summary>
    internal sealed class RegisteredFunction : FreeRefFunction
    {
        private readonly string name;

        internal RegisteredFunction(string name)
        {
            this.name = name;
        }

        public ValueEval Evaluate(ValueEval[] args, OperationEvaluationContext ec)
        {
            FunctionWithArguments function = FunctionManager.Find(this.name);
            if (function == null)
            {
                return ErrorEval.NAME_INVALID;
            }

            if (args.Length != function.FunctionInfo.RequiredArguments.Count)
            {
                return ErrorEval.VALUE_INVALID;
            }

            object[] arguments = args.Select(arg => (object)RadExpression.FromValueEval(Resolve(arg, ec))).ToArray();
            RadExpression result = function.Evaluate(new FunctionEvaluationContext<object>(arguments));
            return result?.ToValueEval() ?? ErrorEval.VALUE_INVALID;
        }

        /// <summary>The single value of an argument: a referenced cell's value, or the error it yields.</summary>
        private static ValueEval Resolve(ValueEval arg, OperationEvaluationContext ec)
        {
            try
            {
                return OperandResolver.GetSingleValue(arg, ec.RowIndex, ec.ColumnIndex);
            }
            catch (EvaluationException e)
            {
                return e.GetErrorEval();
            }
        }
    }
}
