// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls. Values, formats and formulas go into the NPOI cell.
using System.Globalization;
using NPOI.SS.UserModel;
using Telerik.Windows.Documents.Spreadsheet.Formatting;

namespace Telerik.Windows.Documents.Spreadsheet.Model
{
    /// <summary>One cell of a worksheet, reached through <see cref="Cells"/>.</summary>
    public class CellSelection
    {
        private readonly Worksheet worksheet;
        private readonly CellIndex index;

        internal CellSelection(Worksheet worksheet, CellIndex index)
        {
            this.worksheet = worksheet;
            this.index = index;
        }

        /// <summary>Sets a formula such as "=A1*3"; it is parsed now and recalculated when read.</summary>
        public void SetValueAsFormula(string value)
        {
            this.GetOrCreateCell().SetCellFormula(value.StartsWith('=') ? value.Substring(1) : value);
            this.worksheet.Workbook.OnCellChanged();
        }

        public void SetValue(double value)
        {
            this.GetOrCreateCell().SetCellValue(value);
            this.worksheet.Workbook.OnCellChanged();
        }

        public void SetValue(bool value)
        {
            this.GetOrCreateCell().SetCellValue(value);
            this.worksheet.Workbook.OnCellChanged();
        }

        public void SetValue(DateTime value)
        {
            this.GetOrCreateCell().SetCellValue(value);
            this.worksheet.Workbook.OnCellChanged();
        }

        /// <summary>
        /// Sets text. Unless the cell's format is text ("@"), text that reads as a formula ("=..."),
        /// a number (in <see cref="FormatHelper.CultureHelper"/>'s culture) or TRUE/FALSE is stored as such.
        /// </summary>
        public void SetValue(string value)
        {
            CultureInfo culture = FormatHelper.CultureHelper.Culture;
            if (!string.IsNullOrEmpty(value) && !this.GetFormat().Value.IsText)
            {
                if (value.Length > 1 && value[0] == '=')
                {
                    this.SetValueAsFormula(value);
                    return;
                }

                if (double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, culture, out double number) && double.IsFinite(number))
                {
                    this.SetValue(number);
                    return;
                }

                if (bool.TryParse(value, out bool boolean))
                {
                    this.SetValue(boolean);
                    return;
                }
            }

            ICell cell = this.GetOrCreateCell();
            if (value == null)
            {
                cell.SetBlank();
            }
            else
            {
                cell.SetCellValue(value);
            }

            this.worksheet.Workbook.OnCellChanged();
        }

        public void SetFormat(CellValueFormat format)
        {
            this.GetOrCreateCell().CellStyle = this.worksheet.Workbook.GetStyle(format.FormatString);
        }

        public RangePropertyValue<ICellValue> GetValue()
        {
            return new RangePropertyValue<ICellValue>(new CellValue(this.worksheet.Workbook, this.FindCell()));
        }

        public RangePropertyValue<CellValueFormat> GetFormat()
        {
            ICell cell = this.FindCell();
            return new RangePropertyValue<CellValueFormat>(new CellValueFormat(cell?.CellStyle.GetDataFormatString()));
        }

        private ICell FindCell()
        {
            return this.worksheet.Sheet.GetRow(this.index.RowIndex)?.GetCell(this.index.ColumnIndex);
        }

        private ICell GetOrCreateCell()
        {
            IRow row = this.worksheet.Sheet.GetRow(this.index.RowIndex) ?? this.worksheet.Sheet.CreateRow(this.index.RowIndex);
            return row.GetCell(this.index.ColumnIndex) ?? row.CreateCell(this.index.ColumnIndex);
        }
    }
}
