// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls.
using System.Globalization;
using NPOI.SS.UserModel;

namespace Telerik.Windows.Documents.Spreadsheet.Utilities
{
    /// <summary>A culture for reading and formatting cell values.</summary>
    public class SpreadsheetCultureHelper
    {
        public SpreadsheetCultureHelper(CultureInfo cultureInfo)
        {
            this.Culture = cultureInfo;
            this.Formatter = new DataFormatter(cultureInfo);
        }

        internal CultureInfo Culture { get; }

        /// <summary>NPOI's number formatter for <see cref="Culture"/>; not thread-safe, so callers lock this helper.</summary>
        internal DataFormatter Formatter { get; }
    }
}
