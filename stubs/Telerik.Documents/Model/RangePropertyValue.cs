// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls.
namespace Telerik.Windows.Documents.Spreadsheet.Model
{
    /// <summary>A property value read from a cell selection.</summary>
    public class RangePropertyValue<T>
    {
        internal RangePropertyValue(T value)
        {
            this.Value = value;
        }

        public T Value { get; }
    }
}
