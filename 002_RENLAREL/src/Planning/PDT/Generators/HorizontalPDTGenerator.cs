/*
 * Builds a spreadsheet model from ProductData, with value series as rows and time ids as columns.
 * Generate is the only public method. It assembles fixed header rows, then data rows, column
 * widths with a scroll offset, hidden rows and columns, and cell comments. Every row holds
 * BaseColCount leading cells and then one cell per time id, and data rows start after BaseRowCount
 * header rows, so all helpers agree on absolute positions only through these two shared constants.
 * Cell content comes from the injected ICellGenerator, and no state is kept between calls.
 */
using RENLAREL.Extensions;

using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.PDT;

using RENLAREL.Models.Planning.Enum;

using RENLAREL.Services.Planning.PDT.Generators;

using System.Linq;

using System;
using System.Collections.Generic;

namespace RENLAREL.Services.Planning.PDT.Generators
{
    public class HorizontalPDTGenerator : IHorizontalPDTGenerator
    {
        private readonly ICellGenerator _cellGenerator;
        /// <summary>
        /// Leading columns before the first time id column. The time id columns start at index 17,
        /// and GenerateColumns gives a non-zero width only to columns 14 and 15 of this block.
        /// </summary>
        private readonly int BaseColCount = 17;
        /// <summary>
        /// Header rows above the first data row. The last three (15, 16, 17) are the year, month
        /// and day rows, and data row i sits at absolute row 18 + i.
        /// </summary>
        private readonly int BaseRowCount = 18;
        /// <summary>
        /// ValueSeries property names, read by reflection in GenerateBaseCells and written as
        /// labels in the date header. Their count sets how many columns, ending at column 15, carry
        /// labels.
        /// </summary>
        private readonly IReadOnlyList<string> ValueSeriesProperties = Constants.Planning.ValueSeriesProperties;
        private readonly IReadOnlyList<string> ProductInfoProperties = Constants.Planning.ProductInfoProperties;
        private readonly IReadOnlyList<string> GlobalAttributeProperties = Constants.Planning.GlobalAttributeProperties;
        public HorizontalPDTGenerator(ICellGenerator cellGenerator)
        {
            _cellGenerator = cellGenerator;
        }

        public Spreadsheet Generate(ProductData productData)
        {
            Spreadsheet spreadsheet = new Spreadsheet();
            // Stays at today for Day or any unit not matched below. Columns dated before it count
            // as past for cell styling and scroll.
            DateTime isPastDateComparator = DateTime.Today;

            // Set from row 0 up to the year row (15), ahead of the three date header rows.
            spreadsheet.HiddenRowsRange = (0, BaseRowCount - 3);
            spreadsheet.HiddenRows = GenerateHiddenRows(productData.ValueSeries);
            // Hides the date header rows finer than the chosen unit and moves the comparator to
            // the start of the current period. With Month, a column dated the first of this month
            // is therefore not past, while one dated the first of last month is.
            switch (productData.TimeLineUnit)
            {
                // None hides all three date header rows and keeps today as the comparator.
                case TimelineUnit.None:
                    spreadsheet.HiddenRows.AddRange(new List<int>()
                {
                    BaseRowCount - 1,
                    BaseRowCount - 2,
                    BaseRowCount - 3
                });
                    break;
                case TimelineUnit.Year:
                    spreadsheet.HiddenRows.AddRange(new List<int>()
                {
                    BaseRowCount - 1,
                    BaseRowCount - 2
                });
                    isPastDateComparator = new DateTime(DateTime.Today.Year, 1, 1);
                    break;
                case TimelineUnit.Month:
                    spreadsheet.HiddenRows.AddRange(new List<int>()
                {
                    BaseRowCount - 1
                });
                    isPastDateComparator = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                    break;
            }

            spreadsheet.HiddenColumnsRange = (0, BaseColCount - 3);
            // Column 16 (BaseColCount - 1) gets zero width in GenerateColumns and is also listed
            // here as hidden.
            spreadsheet.HiddenColumns = new List<int>() { BaseColCount - 1 };

            // The initializer runs Rows before Columns, and scroll is only assigned by
            // GenerateColumns, so it is read after the object is built.
            Sheet sheet = new Sheet()
            {
                FrozenRows = BaseRowCount + productData.FixedOffsetSeries,
                FrozenColumns = BaseColCount + productData.FixedOffsetTimeline,
                Rows = GenerateHeaderRows(productData, isPastDateComparator).Concat(GenerateDataRows(productData)).ToList(),
                Columns = GenerateColumns(productData, isPastDateComparator, out int scroll)
            };
            spreadsheet.Scroll = scroll;
            spreadsheet.CellComments = GenerateCellComments(productData);
            spreadsheet.Sheet = sheet;
            spreadsheet.BaseRowCount = BaseRowCount;
            spreadsheet.BaseColCount = BaseColCount;
            spreadsheet.ValueSeriesHidden = productData.ValueSeriesHidden;
            spreadsheet.GridLinesHidden = productData.GridLinesHidden;
            // Auto scroll is forced off for a None timeline whatever ProductData requests.
            spreadsheet.AutoScroll = productData.TimeLineUnit != TimelineUnit.None && productData.AutoScroll;

            return spreadsheet;
        }

        private List<Row> GenerateHeaderRows(ProductData productData, DateTime isPastDateComparator)
        {
            List<Row> rows = new List<Row>();

            // One Row instance is added BaseRowCount times, so rows 0 to 14 share it and a change
            // to its cells shows in all of them.
            Row basicHeaderRow = GenerateBasicHeaderRow(BaseColCount + productData.TimeIDs.Count);
            for (int i = 0; i < BaseRowCount; i++)
            {
                rows.Add(basicHeaderRow);
            }

            // Only the last three header rows get their own instances, holding the year, month and
            // day parts of each time id.
            rows[BaseRowCount - 3] = GenerateDateHeaderRow(productData.TimeIDs, productData.Formats, TimelineUnit.Year, productData.TimeLineUnit, isPastDateComparator);
            rows[BaseRowCount - 2] = GenerateDateHeaderRow(productData.TimeIDs, productData.Formats, TimelineUnit.Month, productData.TimeLineUnit, isPastDateComparator);
            rows[BaseRowCount - 1] = GenerateDateHeaderRow(productData.TimeIDs, productData.Formats, TimelineUnit.Day, productData.TimeLineUnit, isPastDateComparator);

            return rows;
        }

        private Row GenerateBasicHeaderRow(int colCount)
        {
            List<Cell> cells = new List<Cell>();

            for (int i = 0; i < colCount; i++)
            {
                cells.Add(_cellGenerator.GenerateEmptyCell());
            }

            return new Row()
            {
                Cells = cells
            };
        }

        /// <summary>
        /// Builds one date header row for the part named by timeLineUnit. Labels are added only
        /// when that part is the chosen timeline unit.
        /// </summary>
        private Row GenerateDateHeaderRow(IList<TimeId> timeIds, Dictionary<string, Format> formats, TimelineUnit timeLineUnit, TimelineUnit choosenTimeLineUnit, DateTime isPastDateComparator)
        {
            List<Cell> cells = new List<Cell>();

            for (int i = 0; i < BaseColCount; i++)
            {
                cells.Add(_cellGenerator.GenerateEmptyCell());
            }

            // Starting at 2000-01-01 makes the first column a new year unless its year is 2000.
            var lastDate = new DateTime(2000, 1, 1);
            foreach (var timeId in timeIds)
            {
                Format format = formats.GetOrDefault(timeId.FormatID);
                // TimeID packs a date as yyyymmdd: 20240315 gives year 2024, month 3, day 15.
                long year = timeId.TimeID / 10000;
                long month = (timeId.TimeID % 10000) / 100;
                long day = (timeId.TimeID % 10000) % 100;
                DateTime currentDate;
                try
                {
                    currentDate = new DateTime((int)year, (int)month, (int)day);
                }
                catch (ArgumentOutOfRangeException)
                {
                    // An impossible date such as month 13 falls back to DateTime.MinValue. That is
                    // earlier than any comparator, so the column counts as past.
                    currentDate = DateTime.MinValue;
                }
                bool isPastDate = currentDate < isPastDateComparator;
                bool isNewYear = lastDate.Year != currentDate.Year;
                // True only when month and day both differ from the previous column. isNewPeriod
                // is then true for a year change or such a month change.
                bool isNewMonth = lastDate.Month != currentDate.Month && lastDate.Day != currentDate.Day;
                bool isNewPeriod = isNewYear || isNewMonth;
                lastDate = currentDate;

                // Only Year, Month and Day add a cell. Callers pass just these three, so each row
                // gets one cell per time id.
                switch (timeLineUnit)
                {
                    case TimelineUnit.Year:
                        cells.Add(_cellGenerator.GenerateDateCell(year, timeId, timeIds, format, isPastDate, isNewPeriod, timeLineUnit));
                        break;
                    case TimelineUnit.Month:
                        cells.Add(_cellGenerator.GenerateDateCell(month, timeId, timeIds, format, isPastDate, isNewPeriod, timeLineUnit));
                        break;
                    case TimelineUnit.Day:
                        cells.Add(_cellGenerator.GenerateDateCell(day, timeId, timeIds, format, isPastDate, isNewPeriod, timeLineUnit));
                        break;
                }
            }

            // Labels go only on the row matching the chosen unit, which is the lowest date header
            // row left visible. A None timeline labels no row.
            if (choosenTimeLineUnit == timeLineUnit)
            {
                for (int i = 0; i < ValueSeriesProperties.Count; i++)
                {
                    // Places labels so the last one lands in column 15. With three properties they
                    // go to 13, 14 and 15. More than 16 properties would give a negative index.
                    int index = BaseColCount - ValueSeriesProperties.Count + i - 1;
                    cells[index].Value = ValueSeriesProperties[i];
                    cells[index].Color = "#E0E0E0";
                }
            }

            return new Row() { Cells = cells };
        }

        /// <summary>
        /// Emits max(series count, GlobalAttributeProperties.Count + 6) rows. Row i holds series i
        /// while one exists, and data rows 3 to 5 and 6 onward also carry a product info or global
        /// attribute cell. Example: with 4 global attributes and 5 series, rows 0 to 2 are plain,
        /// rows 3 and 4 are series rows with product info 0 and 1, row 5 is a filler with product
        /// info 2, and rows 6 to 9 are fillers with global attributes 0 to 3.
        /// </summary>
        private List<Row> GenerateDataRows(ProductData productData)
        {
            int firstProductInfoRowIndex = BaseRowCount + 3;
            int firstGlobalAttributeRowIndex = BaseRowCount + 6;

            // Offsets relative to the first data row: product info rows start at 3, global
            // attribute rows at 6. GenerateHiddenRows repeats the 6.
            int productInfoRowOffset = firstProductInfoRowIndex - BaseRowCount;
            int globalAttributeRowOffset = firstGlobalAttributeRowIndex - BaseRowCount;

            int totalOffsetCount = GlobalAttributeProperties.Count + globalAttributeRowOffset;
            int valueSeriesRowCount = productData.ValueSeries.Count;

            List<Row> rows = new List<Row>();

            int totalRowCount = valueSeriesRowCount >= totalOffsetCount ? valueSeriesRowCount : totalOffsetCount;
            List<ValueSeries> valueSeriesList = productData.ValueSeries.ToList();

            // Groups values by series once, so each row fetches its values without rescanning the
            // whole list.
            var valuesByValueSeriesID = productData.Values.ToLookup(v => v.ValueSeriesID);

            for (int i = 0; i < totalRowCount; i++)
            {
                if (i < valueSeriesRowCount)
                {
                    var currentValueSeries = valueSeriesList[i];
                    var values = valuesByValueSeriesID.Get(currentValueSeries.ValueSeriesID);

                    // Indexes ProductInfoProperties with 0 to 2, so that list needs at least three
                    // entries.
                    if (i >= productInfoRowOffset && i < globalAttributeRowOffset)
                    {

                        rows.Add(GenerateDataRowWithProductData(currentValueSeries, productData, values, ProductInfoProperties[i - productInfoRowOffset]));
                    }
                    else if (i >= globalAttributeRowOffset && i < totalOffsetCount)
                    {
                        rows.Add(GenerateDataRowWithProductData(currentValueSeries, productData, values, GlobalAttributeProperties[i - globalAttributeRowOffset]));
                    }
                    else
                    {
                        rows.Add(GenerateDataRow(currentValueSeries, productData, values));
                    }
                }
                else if (i < productInfoRowOffset)
                {
                    rows.Add(GenerateComplementaryDataRow(productData.TimeIDs, productData.Product));
                }
                else if (i >= productInfoRowOffset && i < globalAttributeRowOffset)
                {
                    rows.Add(GenerateComplementaryDataRowWithProductData(productData.TimeIDs, productData.Product, ProductInfoProperties[i - productInfoRowOffset]));
                }
                else if (i >= globalAttributeRowOffset && i < totalOffsetCount)
                {
                    rows.Add(GenerateComplementaryDataRowWithProductData(productData.TimeIDs, productData.Product, GlobalAttributeProperties[i - globalAttributeRowOffset]));
                }
            }

            return rows;
        }

        /// <summary>
        /// Series row whose column 1 shows one product property next to the usual labels and time
        /// id cells.
        /// </summary>
        private Row GenerateDataRowWithProductData(ValueSeries valueSeries, ProductData productData, IEnumerable<ValueModel> values, string propertyName)
        {
            var cells = GenerateBaseCellsWithProductData(valueSeries, productData, propertyName);
            cells.AddRange(GenerateDataCells(valueSeries, values, productData));

            return new Row() { Cells = cells };
        }

        private Row GenerateDataRow(ValueSeries valueSeries, ProductData productData, IEnumerable<ValueModel> values)
        {
            var cells = GenerateBaseCells(
                valueSeries,
                productData.ProductListValues.Get(valueSeries.ValueListID),
                productData.Formats.GetOrDefault(valueSeries.ValueFormatID)
            );

            cells.AddRange(GenerateDataCells(valueSeries, values, productData));

            return new Row { Cells = cells };
        }

        /// <summary>
        /// Builds one cell per time id for a series, in TimeIDs order, matching the header columns.
        /// </summary>
        private List<Cell> GenerateDataCells(ValueSeries valueSeries, IEnumerable<ValueModel> values, ProductData productData)
        {
            var cells = new List<Cell>();

            // Holds the last time id. A column with its TimeID never gets a right border.
            var firstTimeId = productData.TimeIDs.LastOrDefault();
            var borders = new CellBorders();
            var format = productData.Formats.GetOrDefault(valueSeries.ValueFormatID);
            // Keys are TimeID cast to int. ToDictionary throws if a series has two values with the
            // same TimeID.
            var valuesByTimeID = values.ToDictionary(v => ((int)v.TimeID)); // <- this is like Java's HashMap and enables O(1) queries

            // Top and bottom borders come once from the series format and apply to every cell in
            // the row.
            if (format != null)
            {
                borders.BorderTop = format.BorderToPrevious == 1;
                borders.BorderBottom = format.BorderToNext == 1;
            }

            foreach (var timeId in productData.TimeIDs)
            {
                var timeIdFormat = productData.Formats.GetOrDefault(timeId.FormatID);
                if (timeIdFormat != null)
                {
                    // Left and right borders come from each time id's own format, so they change
                    // per column.
                    borders.BorderRight = (timeIdFormat.BorderToNext == 1 && timeId.TimeID != firstTimeId?.TimeID);
                    borders.BorderLeft = timeIdFormat.BorderToPrevious == 1;
                }
                else
                {
                    // The same CellBorders instance is reused for every column. Without this reset
                    // it would keep the previous column's flags.
                    borders.BorderRight = false;
                    borders.BorderLeft = false;
                }

                cells.Add(_cellGenerator.GenerateDataCell(
                    valueSeries,
                    timeId.TimeID,
                    valuesByTimeID.GetOrDefault((int)timeId.TimeID), // <- also O(1)
                    productData.ProductListValues.Get(valueSeries.ValueListID),
                    format,
                    productData.Formats,
                    productData.ProductRanges,
                    borders,
                    productData.Culture
                ));
            }

            return cells;
        }

        /// <summary>
        /// Returns BaseColCount cells: empty except the label columns, which get the series'
        /// property values styled by the series format.
        /// </summary>
        private List<Cell> GenerateBaseCells(ValueSeries valueSeries, IEnumerable<ProductListValue> productListValues, Format format)
        {
            var cells = new List<Cell>();

            for (int i = 0; i < BaseColCount; i++)
            {
                cells.Add(_cellGenerator.GenerateEmptyCell());
            }

            for (int i = 0; i < ValueSeriesProperties.Count; i++)
            {
                int index = BaseColCount - ValueSeriesProperties.Count + i - 1;
                Cell cell = _cellGenerator.GenerateCellAppearance(valueSeries, null, null, format, null, null);
                // Reads the property named in ValueSeriesProperties. GetProperty returns null for
                // an unknown name, so every entry must be a public property of ValueSeries.
                cell.Value = typeof(ValueSeries).GetProperty(ValueSeriesProperties[i]).GetValue(valueSeries);
                cell.TextAlign = "left";
                // Index 14 is the column GenerateColumns gives the header width. A non-empty
                // NameLong becomes that cell's comment.
                if (index == BaseColCount - 3 && valueSeries.NameLong.Length > 0)
                {
                    cell.Comment = valueSeries.NameLong;
                }

                if (format != null)
                {
                    // Format flags equal to 1 draw a size 2 grey line below or above the label
                    // cell, matching the flags GenerateDataCells reads.
                    if (format.BorderToNext == 1)
                    {
                        cell.BorderBottom = new CellBorder()
                        {
                            Color = "#9E9E9E",
                            Size = 2
                        };
                    }

                    if (format.BorderToPrevious == 1)
                    {
                        cell.BorderTop = new CellBorder()
                        {
                            Color = "#9E9E9E",
                            Size = 2
                        };
                    }
                }

                cells[index] = cell;
            }

            return cells;
        }

        private List<Cell> GenerateBaseCellsWithProductData(ValueSeries valueSeries, ProductData productData, string propertyName)
        {
            var cells = GenerateBaseCells(
                valueSeries,
                productData.ProductListValues.Get(valueSeries.ValueListID),
                productData.Formats.GetOrDefault(valueSeries.ValueFormatID)
            );

            // Overwrites the empty column 1 with the product property cell.
            cells[1] = _cellGenerator.GenerateProductCell(productData.Product, propertyName);

            return cells;
        }

        /// <summary>
        /// Filler row with BaseColCount empty cells and one empty cell per time id, keeping the row
        /// as wide as series rows.
        /// </summary>
        private Row GenerateComplementaryDataRow(IEnumerable<TimeId> timeIds, Product? product)
        {
            var cells = GenerateBaseComplementaryCells(product);
            cells.AddRange(GenerateComplementaryDataCells(timeIds));

            return new Row { Cells = cells };
        }

        private Row GenerateComplementaryDataRowWithProductData(IEnumerable<TimeId> timeIds, Product? product, string propertyName)
        {
            var cells = GenerateBaseComplementaryCells(product, propertyName);
            cells.AddRange(GenerateComplementaryDataCells(timeIds));

            return new Row { Cells = cells };
        }

        private List<Cell> GenerateBaseComplementaryCells(Product? product, string? propertyName = null)
        {
            var cells = new List<Cell>();

            for (int i = 0; i < BaseColCount; i++)
            {
                cells.Add(_cellGenerator.GenerateEmptyCell());
            }

            if (propertyName != null)
            {
                // Column 1 gets the product cell only when a property name is given. Otherwise the
                // filler stays fully empty.
                cells[1] = _cellGenerator.GenerateProductCell(product, propertyName);
            }

            return cells;
        }

        private List<Cell> GenerateComplementaryDataCells(IEnumerable<TimeId> timeIds)
        {
            var cells = new List<Cell>();
            foreach (var timeId in timeIds)
            {
                cells.Add(_cellGenerator.GenerateEmptyCell());
            }

            return cells;
        }

        /// <summary>
        /// Lists absolute row indices to hide: series with VisibilityLevel 0, then every filler row
        /// up to GlobalAttributeProperties.Count + 6. Example: 5 series and 4 attributes hide rows
        /// 23 to 27 for fillers.
        /// </summary>
        private List<int> GenerateHiddenRows(IList<ValueSeries> valueSeries)
        {
            var hiddenRows = new List<int>();

            for (int i = 0; i < valueSeries.Count; i++)
            {
                if (valueSeries[i].VisibilityLevel == 0)
                {
                    hiddenRows.Add(BaseRowCount + i);
                }
            }

            // Must match the offsets in GenerateDataRows, or filler rows and hidden rows drift
            // apart.
            int firstGlobalAttributeRowIndex = BaseRowCount + 6;
            int globalAttributeRowOffset = firstGlobalAttributeRowIndex - BaseRowCount;
            int allRowCount = valueSeries.Count;
            int totalRowCount = GlobalAttributeProperties.Count + globalAttributeRowOffset;

            if (allRowCount < totalRowCount)
            {
                for (int i = allRowCount; i < totalRowCount; i++)
                {
                    hiddenRows.Add(BaseRowCount + i);
                }
            }

            return hiddenRows;
        }

        /// <summary>
        /// Builds one Column per leading column and per time id. It also sums the widths of past
        /// time id columns into scroll.
        /// </summary>
        private List<Column> GenerateColumns(ProductData productData, DateTime isPastDateComparator, out int scroll)
        {
            var timeIds = productData.TimeIDs;
            int nameShortColumnWidth = productData.NameShortColumnWidth;
            // Only the first series' EffectParameter sets the timeline width. With no series it is
            // null and the default applies.
            string effectParameter = productData.ValueSeries.Select(v => v.EffectParameter).FirstOrDefault();

            scroll = 0;
            var columns = new List<Column>();

            //set base columns with 0 width(hidden)
            for (int i = 0; i < BaseColCount; i++)
            {
                // Every leading column starts at width 0, and only columns 14 and 15 are widened
                // below.
                columns.Add(new Column { Width = 0 });
            }

            int multiplier = 7;
            //set width for header col and namemid col
            int headerCellWidth = nameShortColumnWidth > 0 ? nameShortColumnWidth : 35 * multiplier; //set default size if not set
            columns[BaseColCount - 3] = new Column { Width = headerCellWidth };
            columns[BaseColCount - 2] = new Column { Width = 10 * multiplier };


            //set timeline columns width(custom width from effect parameter if exists)
            int timelineColumnWidth = !String.IsNullOrEmpty(effectParameter) ? int.Parse(effectParameter.Substring(effectParameter.LastIndexOf('#') + 1)) : 15;

            // Each time id column is timelineColumnWidth * 7 wide. The width is the integer after
            // the last '#' in EffectParameter, so "x#20" gives 140 and an empty value gives 105.
            // Text with no '#' is parsed whole, and int.Parse throws FormatException on
            // non-numeric text.
            foreach (var time in timeIds)
            {
                // Same yyyymmdd decoding as the date header, so past-ness here matches the header
                // cells.
                long year = time.TimeID / 10000;
                long month = (time.TimeID % 10000) / 100;
                long day = (time.TimeID % 10000) % 100;
                DateTime currentDate;
                try
                {
                    currentDate = new DateTime((int)year, (int)month, (int)day);
                }
                catch (ArgumentOutOfRangeException)
                {
                    currentDate = DateTime.MinValue;
                }
                bool isPastDate = currentDate < isPastDateComparator;

                // Scroll is the total width of past columns, except those whose year part is 1000.
                // Three past columns at the default width give 315.
                if (isPastDate && (int)year != 1000)
                {
                    scroll = scroll + (timelineColumnWidth * multiplier);
                }
                columns.Add(new Column { Width = timelineColumnWidth * multiplier });
            }

            return columns;
        }

        /// <summary>
        /// Emits a comment for each series value with non-empty ValueComment, placed at row 18 +
        /// series index and column 17 + time id index.
        /// </summary>
        private List<PDTCellComment> GenerateCellComments(ProductData productData)
        {
            var valueSeries = productData.ValueSeries;
            var timeIds = productData.TimeIDs;
            var values = productData.Values;
            var cellComments = new List<PDTCellComment>();

            var valuesByValueSeries = values.ToLookup(v => v.ValueSeriesID);

            // Rows use the series index, matching the order GenerateDataRows places series.
            // ToDictionary throws on duplicate TimeIDs among commented values, and this runs
            // lazily when the loop below enumerates it.
            var commentsByVs = valueSeries.Select((vs, i) => new
            {
                rowIndex = i + BaseRowCount,
                values = valuesByValueSeries.Get(vs.ValueSeriesID)
                    .Where(v => !string.IsNullOrEmpty(v.ValueComment))
                    .ToDictionary(v => v.TimeID)
            });

            foreach (var vs in commentsByVs)
            {
                for (int i = 0; i < timeIds.Count; i++)
                {
                    // Time ids without a commented value are skipped, so each pair of series and
                    // time id yields at most one comment.
                    var value = vs.values.GetOrDefault(timeIds[i].TimeID);
                    if (value != null)
                    {
                        cellComments.Add(new PDTCellComment
                        {
                            Text = value.ValueComment,
                            Row = vs.rowIndex,
                            Col = i + BaseColCount
                        });
                    }
                }
            }

            return cellComments;
        }
    }
}
