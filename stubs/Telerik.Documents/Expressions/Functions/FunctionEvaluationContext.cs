// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls.
namespace Telerik.Windows.Documents.Spreadsheet.Expressions.Functions
{
    /// <summary>The arguments of one call of a function.</summary>
    public class FunctionEvaluationContext<T>
    {
        internal FunctionEvaluationContext(T[] arguments)
        {
            this.Arguments = arguments;
        }

        public T[] Arguments { get; }
    }
}
