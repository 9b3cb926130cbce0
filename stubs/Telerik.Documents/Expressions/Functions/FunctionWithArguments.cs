// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls.
namespace Telerik.Windows.Documents.Spreadsheet.Expressions.Functions
{
    /// <summary>A spreadsheet function written in .NET; see <see cref="FunctionManager.RegisterFunction"/>.</summary>
    public abstract class FunctionWithArguments
    {
        public abstract string Name { get; }

        public abstract FunctionInfo FunctionInfo { get; }

        /// <summary>Computes the result; each argument is a <see cref="RadExpression"/> holding its evaluated value.</summary>
        protected abstract RadExpression EvaluateOverride(FunctionEvaluationContext<object> context);

        internal RadExpression Evaluate(FunctionEvaluationContext<object> context)
        {
            return this.EvaluateOverride(context);
        }
    }
}
