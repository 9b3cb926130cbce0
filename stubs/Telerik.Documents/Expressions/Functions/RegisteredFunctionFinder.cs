// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// NPOI's look-up of the functions registered with FunctionManager.
using NPOI.SS.Formula.Functions;
using NPOI.SS.Formula.UDF;

namespace Telerik.Windows.Documents.Spreadsheet.Expressions.Functions
{
    /// <summary>Answers NPOI's formula engine with the function registered under a name, if any.</summary>
    internal sealed class RegisteredFunctionFinder : UDFFinder
    {
        public override FreeRefFunction FindFunction(string name)
        {
            return FunctionManager.Find(name) == null ? null : new RegisteredFunction(name.ToUpperInvariant());
        }
    }
}
