// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls.
namespace Telerik.Windows.Documents.Spreadsheet.Expressions.Functions
{
    /// <summary>The group a function is listed under.</summary>
    public enum FunctionCategory
    {
        MathTrig,
    }
}
