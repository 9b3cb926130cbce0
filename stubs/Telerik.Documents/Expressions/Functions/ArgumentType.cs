// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls.
namespace Telerik.Windows.Documents.Spreadsheet.Expressions.Functions
{
    /// <summary>What a function argument may be.</summary>
    public enum ArgumentType
    {
        /// <summary>Any value, expression or reference; the function receives its evaluated value.</summary>
        Any,
    }
}
