// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls.
namespace Telerik.Windows.Documents.Spreadsheet.Expressions
{
    /// <summary>An expression that is a value: a number, text, boolean, blank or error.</summary>
    public abstract class ConstantExpression : RadExpression
    {
        internal ConstantExpression()
        {
        }

        internal override ConstantExpression ToConstant()
        {
            return this;
        }
    }
}
