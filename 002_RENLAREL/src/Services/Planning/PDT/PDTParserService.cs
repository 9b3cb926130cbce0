/*
 * Turns planning spreadsheet data into ValueModel records. The data can come from a list of
 * changed cells or from a whole sheet. A sheet is laid out either vertically, with dates down the
 * rows and series across the columns, or horizontally, with series down the rows and dates across
 * the columns. Every path ends in GetValueModel. It adds the planning context, a yyyymmdd time id
 * built from year, month and day cells, and any comment at the same column and row. It then stores
 * the raw value as a scaled number or as text, depending on the series' numeric flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENLAREL.Extensions;
using RENLAREL.Helpers;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.PDT;

namespace RENLAREL.Services.Planning.PDT;

public class PDTParserService: IPDTParserService
{
        /// <summary>
        /// Zero-based offsets where the data area starts: row 24 and column 7 for vertical sheets,
        /// row 18 and column 17 for horizontal ones.
        /// </summary>
        private const int VBaseCol = 7;
        private const int VBaseRow = 24;
        private const int HBaseCol = 17;
        private const int HBaseRow  = 18;
        
        public List<ValueModel> ParseCells(ParsePDTCellsModel model)
        {
            var results = new List<ValueModel>();

            var cells = model.ChangedCells;
            foreach (var cell in cells)
            {
                // Changed cells already carry their time id and series id, so the series is looked
                // up by id instead of by position.
                var timeId = cell.TimeId;
                var valueSeries = model.ValueSeries.GetOrDefault(cell.ValueSeriesId);
                var cellComment = GetCellComment(model.CellComments, cell.Column, cell.Row);
                results.Add(GetValueModel(model.Context, valueSeries, timeId, cellComment, cell.Formula, cell.Value));
            }

            return results;
        }

        public List<ValueModel> ParseSheet(ParsePDTSheetModel model)
        {
            if (!model.IsHorizontal)
            {
                return ParseVerticalSheet(model);
            }

            return ParseHorizontalSheet(model);
        }

        private List<ValueModel> ParseVerticalSheet(ParsePDTSheetModel model)
        {
            var results = new List<ValueModel>();
            // Each row from 24 on is one date, and cells 4, 5 and 6 of that row hold its year,
            // month and day.
            for (var i = VBaseRow; i < model.Sheet.Rows.Count; i++)
            {
                var row = model.Sheet.Rows[i];
                var year = GetYear(row.Cells[4]);
                var month = GetMonth(row.Cells[5]);
                var day = GetDay(row.Cells[6]);

                // The parts are already weighted, so month 3 and day 7 add 307 to year times
                // 10000, giving a yyyymmdd number that sorts by date.
                var timeId = year+month+day;
                // Columns from 7 on map one-to-one, in order, to the series list, so each data row
                // needs at least ValueSeries.Count + 7 cells or indexing throws.
                for (var j = VBaseCol; j < model.ValueSeries.Count + VBaseCol; j++)
                {
                    var cell = row.Cells[j];
                    var valueSeries = model.ValueSeries[j - VBaseCol];

                    var cellComment = GetCellComment(model.CellComments,j, i);
                    results.Add(GetValueModel(model.Context, valueSeries, timeId, cellComment, cell.Formula, cell.Value));
                }
            }

            return results;
        }
        
        private List<ValueModel> ParseHorizontalSheet(ParsePDTSheetModel model)
        {
            var results = new List<ValueModel>();

            var rows = model.Sheet.Rows;
            var vs = model.ValueSeries;

            // Each series owns one row starting at 18, so row i holds series i - 18, and the sheet
            // needs that many rows.
            var rowCount = vs.Count + HBaseRow;
            for (var i = HBaseRow; i < rowCount; i++)
            {
                var row = rows[i];
                var valueSeries = vs[i - HBaseRow];
                for (var j = HBaseCol; j < row.Cells.Count; j++)
                {
                    var cell = row.Cells[j];
                    // Dates come from the fixed header rows 15, 16 and 17 of the same column, read
                    // again for every series row.
                    var year = GetYear(rows[15].Cells[j]);
                    var month = GetMonth(rows[16].Cells[j]);
                    var day = GetDay(rows[17].Cells[j]);
                    var timeId = year+month+day;

                    var cellComment = GetCellComment(model.CellComments,j, i);
                    results.Add(GetValueModel(model.Context, valueSeries,timeId, cellComment, cell.Formula, cell.Value));
                }
            }

            return results;
        }
        
        private ValueModel GetValueModel(PlanningContext context, ValueSeries valueSeries,int timeId,PDTCellComment cellComment, string formula, dynamic rawCellValue)
        {
            (double? val, string text) parsedValue = ParseCellRawValue(rawCellValue);

            // For a numeric series, a parsed number is scaled and rounded into ValueInt, an
            // unparsable or empty value leaves an empty string there, and ValueText stays empty.
            // Other series get 0 in ValueInt and keep their text.
            return new ValueModel
            {
                FactoryID = context.Factory,
                ProductLineID = context.ProductLine,
                ProductID = context.Product,
                ValueSeriesID = valueSeries.ValueSeriesID,
                TimeID = Convert.ToInt32(timeId),
                ValueComment = cellComment != null ? cellComment.Text : string.Empty,
                ValueFormula = formula ?? string.Empty,
                ValueInt = valueSeries.IsNumeric == 1 ? (parsedValue.val.HasValue ? (object)ApplyScaleAndRoundUp(parsedValue.val.Value, valueSeries.Scale) : string.Empty ) : (object)0,
                ValueText = valueSeries.IsNumeric == 1 ? string.Empty : parsedValue.text
            };
        }
        
        
        /// <summary>
        /// A null value gives (null, ""). Numeric values fill both parts. A bool fills only the
        /// text, as "true" or "false". Any other value stays (null, "").
        /// </summary>
        private (double? val, string text) ParseCellRawValue(dynamic rawCellValue)
        {
            var result = (val: null as double?, text: string.Empty);

            if (rawCellValue == null)
            {
                return result;
            }

            if (rawCellValue is string && !string.IsNullOrWhiteSpace(rawCellValue))
            {
                double val;
                // Invariant culture with NumberStyles.Number accepts "1,234.5" as 1234.5. The text
                // is kept whether or not parsing succeeds.
                if (double.TryParse(rawCellValue, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out val))
                {
                    result.val = val;
                }
                result.text = (string)rawCellValue;
            }
            else if (ExpandoObjectHelper.IsNumeric(rawCellValue))
            {
                result.val = rawCellValue;
                result.text = rawCellValue.ToString();
            }
            else if (rawCellValue is bool)
            {
                result.text = rawCellValue.ToString().ToLower();
            }

            return result;
        }

        private static int GetYear(Cell yearCell)
        {
            return ((int)yearCell.Value) * 10000;
        }
        
        private static int GetMonth(Cell monthCell)
        {
            return ((int)monthCell.Value) * 100;
        }
        
        private static int GetDay(Cell dayCell)
        {
            return (int)dayCell.Value;
        }

        /// <summary>
        /// Returns the first comment whose column and row both match, or null, which GetValueModel
        /// turns into an empty comment.
        /// </summary>
        private static PDTCellComment GetCellComment(List<PDTCellComment> comments, int column, int row)
        {
            return comments.FirstOrDefault(comment => comment.Col == column && comment.Row == row);
        }

        /// <summary>
        /// For example, 1.25 with scale 100 gives 125. A midpoint such as 12.5 becomes 13 and -12.5
        /// becomes -13, rounding away from zero instead of to even.
        /// </summary>
        private static double ApplyScaleAndRoundUp(double number, long scale)
        {
            return Math.Round(number * scale, MidpointRounding.AwayFromZero);
        }
}
