/*
 * Recalculates a planning sheet by copying it into a temporary Telerik worksheet, letting the
 * spreadsheet engine evaluate its formulas, and writing the results back into the same model
 * cells. PopulateSheet and RecalculateSheet walk the same row and column indexes, so each model
 * cell maps to exactly one worksheet cell. PowerloadProduct ties this to the product service: it
 * generates a product's sheet, recalculates it, then posts it. The class also reads powerload user
 * settings and filters factories and product lines by write rights.
 */
using Microsoft.CSharp.RuntimeBinder;
using RENLAREL.Helpers;
using RENLAREL.Models;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.PDT;
using RENLAREL.Models.Planning.ProductLine;
using RENLAREL.Models.Users;
using RENLAREL.Services.Planning;
using RENLAREL.Services.Planning.PDT.PowerLoader.Extensions;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Telerik.Windows.Documents.Spreadsheet.Expressions.Functions;
using Telerik.Windows.Documents.Spreadsheet.Formatting;
using Telerik.Windows.Documents.Spreadsheet.Model;
using Telerik.Windows.Documents.Spreadsheet.Utilities;
using Sheet = RENLAREL.Models.Planning.PDT.Sheet;
using Cell = RENLAREL.Models.Planning.PDT.Cell;

namespace RENLAREL.Services.Planning.PDT.PowerLoader
{
    public class PowerLoaderService : IPowerLoaderService
    {
        private readonly IUserPreferenceService _userPreferenceService;
        private readonly IProductService _productService;
        /// <summary>
        /// Culture used for the spreadsheet engine's number parsing and formatting, applied
        /// globally in the constructor.
        /// </summary>
        private readonly string targetCulture = "en-US";
        private readonly char formulaPrefix = '=';

        /// <summary>
        /// FormatHelper.CultureHelper and the function registry are static. Building this service
        /// therefore changes number handling and the registered functions for every workbook in the
        /// process. Each new instance registers IFERROR again.
        /// </summary>
        public PowerLoaderService(IUserPreferenceService userPreferenceService, IProductService productService)
        {
            _userPreferenceService = userPreferenceService;

            // Set the culture to US so the numbers are recognized and read correctly.
            FormatHelper.CultureHelper = new SpreadsheetCultureHelper(new CultureInfo(targetCulture));
            InitializeAdditionalFunctions();
            _productService = productService;
        }

        /// <summary>
        /// Changes the given sheet in place. The worksheet is only a scratch copy and is disposed
        /// once values have been copied back, so PopulateSheet must run before RecalculateSheet.
        /// </summary>
        public void Calculate(Sheet sheet)
        {
            using (Worksheet worksheet = new Workbook().Worksheets.Add())
            {
                PopulateSheet(worksheet, sheet);
                RecalculateSheet(worksheet, sheet);
            }
        }

        public async Task<bool> IsPowerloadEnabled(ConnectionCredentials connectionCredentials)
        {
            // A missing setting reads as false, so powerload stays off unless the setting is
            // stored as true.
            return await _userPreferenceService.GetBooleanSetting(connectionCredentials, "SidebarPreferencesPowerload", false);
        }

        public async Task<string> GetPowerLoaderUser(ConnectionCredentials connectionCredentials)
        {
            // Null is passed as the fallback for when no user is stored.
            return await _userPreferenceService.GetTextSetting(connectionCredentials, "PlanningPreferencesPowerLoaderUser", null);
        }

        private void InitializeAdditionalFunctions()
        {
            // Registering IFERROR lets formulas that use it be evaluated by the engine instead of
            // failing as unknown functions.
            FunctionManager.RegisterFunction(new IfErrorFunction());
        }

        /// <summary>
        /// Only formulas that start with '=' go in as formulas. Other cells get their value only if
        /// it is a string, bool or number; any other value leaves the worksheet cell blank. Strings
        /// get the text format "@" so the engine keeps them as text rather than parsing them as
        /// numbers, and everything else gets "General".
        /// </summary>
        private void PopulateSheet(Worksheet worksheet, Sheet sheet)
        {
            for (int rowIndex = 0; rowIndex < sheet.Rows.Count; rowIndex++)
            {
                for (int columnIndex = 0; columnIndex < sheet.Rows[rowIndex].Cells.Count; columnIndex++)
                {
                    Cell cell = sheet.Rows[rowIndex].Cells[columnIndex];
                    CellSelection cellSelection = GetCell(worksheet, rowIndex, columnIndex);

                    dynamic? cellValue = cell.Value;
                    string? cellFormula = cell.Formula;

                    // Set formulas
                    if (!string.IsNullOrEmpty(cellFormula) && cellFormula.StartsWith(formulaPrefix))
                    {
                        cellSelection.SetValueAsFormula(cellFormula);
                    }
                    else if (CellValueHasValidType(cellValue))
                    {
                        cellSelection.SetFormat(GetCellValueFormat(cellValue));
                        cellSelection.SetValue(cellValue);
                    }
                }
            }
        }

        /// <summary>
        /// Reads back every cell at the same coordinates PopulateSheet used and hands the engine's
        /// string to TryUpdateCellValue, which converts it to the model value's type.
        /// </summary>
        private void RecalculateSheet(Worksheet worksheet, Sheet sheet)
        {
            for (int rowIndex = 0; rowIndex < sheet.Rows.Count; rowIndex++)
            {
                for (int columnIndex = 0; columnIndex < sheet.Rows[rowIndex].Cells.Count; columnIndex++)
                {
                    Cell cell = sheet.Rows[rowIndex].Cells[columnIndex];
                    CellSelection cellSelection = GetCell(worksheet, rowIndex, columnIndex);

                    ICellValue cellValue = cellSelection.GetValue().Value;
                    CellValueFormat cellFormat = cellSelection.GetFormat().Value;

                    // Values are empty if they are a formula. Results need to be retrieved instead.
                    string newValueString = string.IsNullOrEmpty(cell.Formula)
                        ? cellValue.GetValueAsString(cellFormat)
                        : cellValue.GetResultValueAsString(cellFormat);

                    TryUpdateCellValue(cell, newValueString);
                }
            }
        }

        /// <summary>
        /// The type of the model's original value picks the conversion. If no branch matches or
        /// parsing fails, the cell keeps its old value. The double parse runs first, so a number
        /// comes back as a double even if it was a long: "42" gives 42.0, and "1,5" becomes "1.5"
        /// and gives 1.5.
        /// </summary>
        private void TryUpdateCellValue(Cell cell, string newValueString)
        {
            // Strings don't need to be converted
            var originalValue = cell.Value;
            if (originalValue is string)
            {
                cell.Value = newValueString;
                return;
            }

            // Doubles could be converted from long
            if (ExpandoObjectHelper.IsNumeric(originalValue))
            {
                if (double.TryParse(newValueString.Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out double result))
                {
                    cell.Value = result; return;
                }
                if (long.TryParse(newValueString, out long longResult))
                {
                    cell.Value = longResult; return;
                }
            }
            // Booleans
            else if (originalValue is bool && bool.TryParse(newValueString, out bool boolResult))
            {
                cell.Value = boolResult; return;
            }
            // Complex objects
            else if (originalValue is Newtonsoft.Json.Linq.JValue jValue)
            {
                // Here the cell becomes the JSON text of the token's root, and the string from the
                // worksheet is not used.
                cell.Value = Newtonsoft.Json.JsonConvert.SerializeObject(jValue.Root);
            }
        }

        private CellSelection GetCell(Worksheet worksheet, int row, int column)
        {
            return worksheet.Cells[new CellIndex(row, column)];
        }

        private bool CellValueHasValidType(dynamic cellValue)
        {
            return cellValue is string || cellValue is bool || ExpandoObjectHelper.IsNumeric(cellValue);
        }

        private CellValueFormat GetCellValueFormat(object cellValue)
        {
            if (cellValue is string)
            {
                return new CellValueFormat("@");
            }
            else
            {
                return new CellValueFormat("General");
            }
        }

        /// <summary>
        /// Keeps factories whose ID appears in a right entry with UserRight exactly "Write";
        /// entries without a factory ID are ignored. Both queries are deferred, so the rights are
        /// scanned again for each factory and again on every enumeration of the result.
        /// </summary>
        public IEnumerable<Factory> GetFactoriesToRecalculate(IEnumerable<UserRightInformation> userRights, IEnumerable<Factory> factories)
        {
            IEnumerable<string> factoriesWithWriteRights = userRights
                .Where(info => !string.IsNullOrEmpty(info.FactoryID) && info.UserRight == "Write")
                .Select(info => info.FactoryID);

            return factories.Where(factory => factoriesWithWriteRights.Contains(factory.FactoryID));
        }

        public IEnumerable<ProductLine> GetProductLinesToRecalculate(IEnumerable<UserRightInformation> userRights, IEnumerable<ProductLine> productLines)
        {
            IEnumerable<string> productLinesWithWriteRights = userRights
                .Where(info => !string.IsNullOrEmpty(info.ProductLineID) && info.UserRight == "Write")
                .Select(info => info.ProductLineID);

            // Unlike the factory filter, ToList materializes the result, so it is computed once
            // here.
            return productLines.Where(productLine => productLinesWithWriteRights.Contains(productLine.ProductLineID)).ToList();
        }

        /// <summary>
        /// Builds the planning context from the product's own IDs, then generates the sheet and
        /// recalculates it. Calculate must run before the sheet is wrapped and posted, because it
        /// writes the recalculated values into sheetModel.Sheet in place. The other fields of the
        /// generated model are posted unchanged.
        /// </summary>
        public async Task PowerloadProduct(ConnectionCredentials connectionCredentials, Product product)
        {
            PlanningContext planningContext = new()
            {
                Factory = product.FactoryID,
                ProductLine = product.ProductLineID,
                Product = product.ProductID
            };
            var (sheetModel, _) = await _productService.GenerateSpreadsheet(connectionCredentials, planningContext, null);
            Calculate(sheetModel.Sheet);

            ParsePDTSheetModel pDTSheet = new()
            {
                Context = planningContext,
                ValueSeries = sheetModel.ValueSeries,
                CellComments = sheetModel.CellComments,
                Sheet = sheetModel.Sheet,
                IsHorizontal = sheetModel.IsHorizontal
            };
            await _productService.ParseAndPostPDTSheet(connectionCredentials, pDTSheet);
        }
    }
}
