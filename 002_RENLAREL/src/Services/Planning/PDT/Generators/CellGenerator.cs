/*
 * Builds the Cell objects for a planning grid: blank cells, product property cells, date header
 * cells and data cells. A data cell is built in two stages: GenerateCellAppearance sets borders, a
 * list editor or list validation, the number format and styling from a base Format and any
 * matching product ranges, and GenerateDataCell then adds the value, comment, formula, hyperlink
 * commands and date handling. ApplyFormatToCell is the shared helper that layers one Format onto a
 * cell, so each later call overwrites only the fields it sets. The class keeps no state, and each
 * call returns a new Cell.
 */
using Newtonsoft.Json.Linq;
using RENLAREL.Extensions;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.Enum;
using RENLAREL.Models.Planning.PDT;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RENLAREL.Services.Planning.PDT.Generators
{
    public class CellGenerator : ICellGenerator
    {
        public Cell GenerateEmptyCell()
        {
            return new Cell
            {
                Value = string.Empty,
                Background = "#fff"
            };
        }

        /// <summary>
        /// Reads the property by reflection, so property must exactly match the name of a public
        /// Product property (the lookup is case-sensitive); if nothing matches, GetProperty returns
        /// null and the GetValue call throws.
        /// </summary>
        public Cell GenerateProductCell(Product product, string property)
        {
            var model = new Cell
            {
                Value = typeof(Product).GetProperty(property).GetValue(product)
            };

            return model;
        }

        /// <summary>
        /// value is dynamic, so ValueComment, ValueInt, ValueText and ValueFormula are resolved at
        /// run time. Appearance is built first so that the value, link and date steps below can
        /// override its color, underline, format and enable state.
        /// </summary>
        public Cell GenerateDataCell
        (
            ValueSeries valueSeries,
            long timeID,
            dynamic value,
            IEnumerable<ProductListValue> productListValues,
            Format format,
            Dictionary<string, Format> formats,
            List<ProductRange> productRanges,
            CellBorders cellBorders,
            string culture
        )
        {
            var model = GenerateCellAppearance(valueSeries, timeID, productListValues, format, formats, productRanges, cellBorders);

            //Comment
            if (value != null && !string.IsNullOrEmpty(value.ValueComment))
            {
                model.Comment = value.ValueComment;
            }

            //Number
            if (value != null)
            {
                if (valueSeries.IsNumeric == 1)
                {
                    // Numbers are stored as scaled integers: ValueInt 12345 with Scale 100 gives
                    // 123.45. The cast to double comes before the division, so the fraction is
                    // kept instead of being cut off by integer division.
                    model.Value = (double)value.ValueInt / valueSeries.Scale;
                    model.Scale = valueSeries.Scale;
                }
                else
                {
                    model.Value = string.IsNullOrEmpty(value.ValueText) ? "" : value.ValueText;

                    if (!string.IsNullOrEmpty(value.ValueText) && value.ValueText.StartsWith("{"))
                    {
                        try
                        {
                            // Runs of double quotes collapse to one, so ""caption"" becomes
                            // "caption". Every backslash is then doubled so that JSON parsing
                            // reads it as a literal backslash, for example in a path inside a uri.
                            dynamic command = JObject.Parse(Regex.Replace(value.ValueText, "\"+", "\"").Replace("\\", "\\\\"));

                            // If the JSON lacks execute or run, member access on the missing part
                            // throws at run time and the catch below keeps the plain text.
                            if (command.execute.run.command == "AppOpenUri")
                            {
                                string link = (string)command.execute.run.args.uri;
                                // The caption becomes the shown text and the uri the target; Color
                                // is cleared and Underline set so the cell renders like a
                                // hyperlink.
                                model.Value = command.execute.caption;
                                model.Link = link;
                                model.Color = null;
                                model.Underline = true;
                                model.Command = "AppOpenUri";
                            }
                        }
                        catch (Exception)
                        {
                            // Not a command: keep the plain text value
                        }
                    }
                }

                //Formula
                if (!String.IsNullOrEmpty(value.ValueFormula))
                {
                    model.Formula = value.ValueFormula;
                }

                //Link
                if (valueSeries.ValueSource.ToLower() == "link")
                {
                    if (model.Link == null)
                    {
                        model.Link = Convert.ToString(model.Value);
                    }
                    model.Color = null;
                    model.Underline = true;
                }
            }

            //This is a temp fix for data validation
            if (valueSeries.ValueSource.ToLower() == "xls-strict")
            {
                // An "xls-strict" source makes the cell read-only whether or not it has a value.
                model.Enable = false;
            }

            // Format Date Cells
            if(model.Format == "dd/mm/yyyy" && valueSeries.IsNumeric == 1) {
                if(!String.IsNullOrEmpty(culture) && culture.StartsWith("en")) {
                    model.Format = "MM/dd/yyyy";
                    model.Validation = new CellValidation("date", true, "between", true, "reject", "DATEVALUE(\"1/1/1900\")", "DATEVALUE(\"1/1/2100\")");
                }
                else {
                    model.Format = "dd.MM.yyyy";
                    model.Validation = new CellValidation("date", true, "between", true, "reject", "DATEVALUE(\"1.1.1900\")", "DATEVALUE(\"1.1.2100\")");
                }
                
                if (model.Value != null && model.Value is string) {
                    model.Value = double.TryParse(model.Value, out double d) ? d : value;
                }

            }
            return model;
        }

        /// <summary>
        /// Builds a timeline header cell. In the Days unit it draws a 3px border on the side facing
        /// the data, grey for past periods and green for others: right when vertical, bottom when
        /// horizontal. Horizontal headers also grey the text unless the cell is a separator.
        /// </summary>
        public Cell GenerateDateCell(object value, TimeId timeId, IEnumerable<TimeId> timeIds, Format format, bool isPast, bool isSeparator, TimelineUnit timeLineUnit, bool isVertical)
        {
            var model = new Cell
            {
                Value = value,
                Background = "#fff"
            };

            // Used to suppress the BorderToNext divider on the last period. An empty timeIds gives
            // null, which skips both border blocks below.
            var lastTimeId = timeIds.ToList().LastOrDefault();

            if (timeLineUnit == TimelineUnit.Days)
            {
                if (isVertical)
                {
                    model.BorderRight = new CellBorder
                    {
                        Color = isPast ? "#E0E0E0" : "#8BC34A",
                        Size = 3
                    };
                }
                else
                {
                    model.BorderBottom = new CellBorder
                    {
                        Color = isPast ? "#E0E0E0" : "#8BC34A",
                        Size = 3
                    };
                    model.Color = isSeparator ? "#000" : "#E0E0E0";
                }
            }

            // Periods run down the sheet when vertical, so next and previous map to bottom and
            // top; when horizontal they map to right and left.
            if (format != null && isVertical && timeId != null && lastTimeId != null)
            {
                if (format.BorderToNext == 1 && timeId.TimeID != lastTimeId.TimeID)
                {
                    model.BorderBottom = new CellBorder
                    {
                        Color = "#9E9E9E",
                        Size = 2
                    };
                }

                if (format.BorderToPrevious == 1 && isVertical)
                {
                    model.BorderTop = new CellBorder
                    {
                        Color = "#9E9E9E",
                        Size = 2
                    };
                }
            }
            else if (format != null && !isVertical && timeId != null && lastTimeId != null)
            {
                if (format.BorderToNext == 1 && timeId.TimeID != lastTimeId.TimeID)
                {
                    model.BorderRight = new CellBorder
                    {
                        Color = "#9E9E9E",
                        Size = 2
                    };
                }

                if (format.BorderToPrevious == 1)
                {
                    model.BorderLeft = new CellBorder
                    {
                        Color = "#9E9E9E",
                        Size = 2
                    };
                }
            }

            return model;
        }

        /// <summary>
        /// timeID is nullable. Product ranges are checked only when it has a value and formats is
        /// not null.
        /// </summary>
        public Cell GenerateCellAppearance
        (
            ValueSeries valueSeries,
            long? timeID,
            IEnumerable<ProductListValue> productListValues,
            Format format,
            Dictionary<string, Format> formats,
            List<ProductRange> productRanges,
            CellBorders cellBorders
        )
        {
            var model = new Cell();

            // Each true flag adds a 2px grey border on that side.
            if (cellBorders != null)
            {
                if (cellBorders.BorderTop)
                {
                    model.BorderTop = new CellBorder
                    {
                        Color = "#9E9E9E",
                        Size = 2
                    };
                }

                if (cellBorders.BorderBottom)
                {
                    model.BorderBottom = new CellBorder
                    {
                        Color = "#9E9E9E",
                        Size = 2
                    };
                }

                if (cellBorders.BorderRight)
                {
                    model.BorderRight = new CellBorder
                    {
                        Color = "#9E9E9E",
                        Size = 2
                    };
                }

                if (cellBorders.BorderLeft)
                {
                    model.BorderLeft = new CellBorder
                    {
                        Color = "#9E9E9E",
                        Size = 2
                    };
                }
            }

            //List Editor
            if (productListValues != null && productListValues.Count() > 0)
            {
                // Commas are replaced with a comma-like quotation mark because the list is joined
                // with real commas below; "1,000" becomes "1‚000" and stays a single entry.
                var productListValueTexts = productListValues.Select(plv => (valueSeries.IsNumeric > 0)
                        ? plv.ValueInt.ToString().Replace(",", "‚")
                        : plv.ValueText.Replace(",", "‚"))
                    .ToList();

                // Aggregate would throw on an empty sequence, but the Count check above rules that
                // out. For instance ["A","B"] becomes "A,B" wrapped in double quotes.
                var productListValueTitles = "\"" + productListValueTexts.Aggregate((s, n) => s + "," + n) + "\"";

                // List-Strict rejects any typed value not in the list. Other sources get a list
                // editor, which offers the list without validation.
                if (valueSeries.ValueSource.ToLower() == "List-Strict".ToLower())
                {
                    model.Validation = new CellValidation("list", true, "list", true, "reject", productListValueTitles, null);
                }
                else
                {
                    model.Editor = "listEditor";
                }
            }

            // This default comes before any Format is applied, so a numeric series can have it
            // replaced by a ValueFormat, while text series keep "@".
            model.Format = valueSeries.IsNumeric == 1 ? "#,##0.00" : "@";

            if (format != null)
            {
                ApplyFormatToCell(model, format, valueSeries);
            }

            // Bounds are inclusive on both axes: series 3 at timeID 5 matches a range with columns
            // 1 to 5 and dates 1 to 10. Ranges are applied in list order, so a later matching
            // range overwrites fields set by earlier ones.
            if (productRanges?.Count > 0 && valueSeries != null && timeID.HasValue && formats != null)
            {
                foreach (var pr in productRanges)
                {
                    if (pr.FirstColNum <= valueSeries.ValueSeriesNo && pr.LastColNum >= valueSeries.ValueSeriesNo &&
                        pr.FirstDate <= timeID && pr.LastDate >= timeID)
                    {
                        var Format = formats.GetOrDefault(pr.FormatID);
                        if (Format != null)
                        {
                            ApplyFormatToCell(model, Format, valueSeries);
                        }

                        // Protection is applied even when the range's format is not found.
                        if (pr.ProtectedFlag == 1)
                        {
                            model.Enable = false;
                        }
                    }
                }
            }

            return model;
        }

        /// <summary>
        /// Sets only the fields the Format specifies: empty strings and -1 flags leave the cell's
        /// earlier value alone, which is what lets base formats and range formats stack. Colors are
        /// wrapped in rgb(), so FontColor and BackgroundColor hold the component list, such as
        /// "255,0,0".
        /// </summary>
        private void ApplyFormatToCell(Cell cell, Format format, ValueSeries valueSeries)
        {
            if (!string.IsNullOrEmpty(format.FontColor))
            {
                cell.Color = "rgb(" + format.FontColor + ")";
            }

            if (!string.IsNullOrEmpty(format.BackgroundColor))
            {
                cell.Background = "rgb(" + format.BackgroundColor + ")";
            }

            if (!string.IsNullOrEmpty(format.ValueFormat) && valueSeries.IsNumeric == 1)
            {
                cell.Format = format.ValueFormat;
            }

            if (format.Bold != -1)
            {
                cell.Bold = format.Bold == 1;
            }

            if (format.Italic != -1)
            {
                cell.Italic = format.Italic == 1;
            }

            if (format.TextUnderlined != -1)
            {
                cell.Underline = format.TextUnderlined == 1;
            }

            if (!string.IsNullOrEmpty(format.AlignmentHorizontal))
            {
                cell.TextAlign = format.AlignmentHorizontal;
            }

            if (!string.IsNullOrEmpty(format.AlignmentVertical))
            {
                cell.VerticalAlign = format.AlignmentVertical;
            }
        }
    }
}
