// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls. Numbers are formatted by NPOI's DataFormatter.
using System.Globalization;
using NPOI.SS.UserModel;
using Telerik.Windows.Documents.Spreadsheet.Model;
using Telerik.Windows.Documents.Spreadsheet.Utilities;

namespace Telerik.Windows.Documents.Spreadsheet.Formatting
{
    /// <summary>The culture in which cell values are read and formatted.</summary>
    public static class FormatHelper
    {
        public static SpreadsheetCultureHelper CultureHelper { get; set; } = new SpreadsheetCultureHelper(CultureInfo.CurrentCulture);

        /// <summary>
        /// Formats a number with <paramref name="format"/>. General (and text, which shows numbers as General)
        /// gives the number's 15 significant digits, as Excel keeps and shows it in the formula bar.
        /// </summary>
        internal static string FormatNumber(double value, CellValueFormat format)
        {
            SpreadsheetCultureHelper helper = CultureHelper;
            string formatString = format.FormatString;
            if (format.IsText || formatString.Equals("General", StringComparison.OrdinalIgnoreCase))
            {
                return value.ToString("G15", helper.Culture);
            }

            lock (helper)
            {
                return helper.Formatter.FormatRawCellContents(value, BuiltinFormats.GetBuiltinFormat(formatString), formatString);
            }
        }
    }
}
