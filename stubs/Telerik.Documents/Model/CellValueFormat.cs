// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls.
namespace Telerik.Windows.Documents.Spreadsheet.Model
{
    /// <summary>An Excel number format such as "General", "@" (text) or "d.m.yyyy".</summary>
    public class CellValueFormat
    {
        public CellValueFormat(string formatString)
        {
            this.FormatString = string.IsNullOrEmpty(formatString) ? "General" : formatString;
        }

        internal string FormatString { get; }

        internal bool IsText
        {
            get
            {
                return this.FormatString == "@";
            }
        }
    }
}
