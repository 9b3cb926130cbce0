// Stand-in for Telerik RadSpreadProcessing (Telerik Document Processing is not served on NuGet):
// only the members RENLAREL calls. NPOI's HSSF writes the .xls file.
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Telerik.Windows.Documents.Spreadsheet.Expressions.Functions;
using Telerik.Windows.Documents.Spreadsheet.Model;

namespace Telerik.Windows.Documents.Spreadsheet.FormatProviders.Xls
{
    /// <summary>Writes Excel 97-2003 (.xls) files: the sheets' values, formulas and number formats.</summary>
    public class XlsFormatProvider : IBinaryWorkbookFormatProvider
    {
        public byte[] Export(Workbook workbook)
        {
            using (HSSFWorkbook book = new HSSFWorkbook())
            {
                book.AddToolPack(FunctionManager.Finder);
                Dictionary<string, ICellStyle> styles = new Dictionary<string, ICellStyle>();
                for (int sheetIndex = 0; sheetIndex < workbook.Book.NumberOfSheets; sheetIndex++)
                {
                    ISheet source = workbook.Book.GetSheetAt(sheetIndex);
                    ISheet target = book.CreateSheet(source.SheetName);
                    foreach (IRow sourceRow in source)
                    {
                        IRow row = target.CreateRow(sourceRow.RowNum);
                        foreach (ICell sourceCell in sourceRow)
                        {
                            ICell cell = row.CreateCell(sourceCell.ColumnIndex);
                            CopyValue(sourceCell, cell);
                            string format = sourceCell.CellStyle.GetDataFormatString();
                            if (format != "General")
                            {
                                if (!styles.TryGetValue(format, out ICellStyle style))
                                {
                                    style = book.CreateCellStyle();
                                    style.DataFormat = book.CreateDataFormat().GetFormat(format);
                                    styles.Add(format, style);
                                }

                                cell.CellStyle = style;
                            }
                        }
                    }
                }

                // Store each formula's current result in the file, as Excel does.
                FormulaResults.Store(book, book.GetCreationHelper().CreateFormulaEvaluator());
                using (MemoryStream stream = new MemoryStream())
                {
                    book.Write(stream);
                    return stream.ToArray();
                }
            }
        }

        private static void CopyValue(ICell source, ICell target)
        {
            switch (source.CellType)
            {
                case CellType.Formula:
                    target.SetCellFormula(source.CellFormula);
                    break;
                case CellType.Numeric:
                    target.SetCellValue(source.NumericCellValue);
                    break;
                case CellType.String:
                    target.SetCellValue(source.StringCellValue);
                    break;
                case CellType.Boolean:
                    target.SetCellValue(source.BooleanCellValue);
                    break;
            }
        }
    }
}
