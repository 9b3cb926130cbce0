using RENLAREL.Extensions;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.Enum;
using RENLAREL.Models.Planning.PDT;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENLAREL.Services.Planning.PDT.Generators
{
    /// <summary>
    /// Builds the spreadsheet of a product data table laid out vertically: one column per value series (from column
    /// <see cref="Constants.Planning.VBaseCol"/>), one row per time ID (from row <see cref="Constants.Planning.VBaseRow"/>),
    /// year, month and day of each time ID in the three columns before the value series (as <see cref="PDTParserService"/> reads them).
    /// </summary>
    public class VerticalPDTGenerator : IVerticalPDTGenerator
    {
        private readonly ICellGenerator _cellGenerator;
        private readonly int BaseColCount = Constants.Planning.VBaseCol;
        private readonly int BaseRowCount = Constants.Planning.VBaseRow;
        private readonly int RowHeight = 20;
        private readonly IReadOnlyList<string> ValueSeriesProperties = Constants.Planning.ValueSeriesProperties;
        private readonly IReadOnlyList<string> ProductInfoProperties = Constants.Planning.ProductInfoProperties;
        private readonly IReadOnlyList<string> GlobalAttributeProperties = Constants.Planning.GlobalAttributeProperties;

        public VerticalPDTGenerator(ICellGenerator cellGenerator)
        {
            _cellGenerator = cellGenerator;
        }

        public Spreadsheet Generate(ProductData productData)
        {
            Spreadsheet spreadsheet = new Spreadsheet();
            DateTime isPastDateComparator = DateTime.Today;

            spreadsheet.HiddenColumnsRange = (0, BaseColCount - 3);
            spreadsheet.HiddenColumns = GenerateHiddenColumns(productData.ValueSeries);
            switch (productData.TimeLineUnit)
            {
                case TimelineUnit.None:
                    spreadsheet.HiddenColumns.AddRange(new List<int> { BaseColCount - 1, BaseColCount - 2, BaseColCount - 3 });
                    break;
                case TimelineUnit.Year:
                    spreadsheet.HiddenColumns.AddRange(new List<int> { BaseColCount - 1, BaseColCount - 2 });
                    isPastDateComparator = new DateTime(DateTime.Today.Year, 1, 1);
                    break;
                case TimelineUnit.Month:
                    spreadsheet.HiddenColumns.Add(BaseColCount - 1);
                    isPastDateComparator = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                    break;
            }

            spreadsheet.HiddenRowsRange = (0, BaseRowCount - 3);
            spreadsheet.HiddenRows = new List<int> { BaseRowCount - 1 };

            int columnCount = GetColumnCount(productData.ValueSeries.Count);
            Sheet sheet = new Sheet
            {
                FrozenRows = BaseRowCount + productData.FixedOffsetTimeline,
                FrozenColumns = BaseColCount + productData.FixedOffsetSeries,
                Rows = GenerateHeaderRows(productData, columnCount)
                    .Concat(GenerateDataRows(productData, columnCount, isPastDateComparator, out int pastRowCount))
                    .ToList(),
                Columns = GenerateColumns(productData, columnCount)
            };
            spreadsheet.Scroll = pastRowCount * RowHeight;
            spreadsheet.CellComments = GenerateCellComments(productData);
            spreadsheet.Sheet = sheet;
            spreadsheet.BaseRowCount = BaseRowCount;
            spreadsheet.BaseColCount = BaseColCount;
            spreadsheet.ValueSeriesHidden = productData.ValueSeriesHidden;
            spreadsheet.GridLinesHidden = productData.GridLinesHidden;
            spreadsheet.AutoScroll = productData.TimeLineUnit != TimelineUnit.None && productData.AutoScroll;

            return spreadsheet;
        }

        // Value series columns, then (as in the horizontal table) enough columns to hold the product info and global attributes.
        private int GetColumnCount(int valueSeriesCount)
        {
            int totalOffsetCount = GlobalAttributeProperties.Count + 6;
            return Math.Max(valueSeriesCount, totalOffsetCount);
        }

        private List<Row> GenerateHeaderRows(ProductData productData, int columnCount)
        {
            var rows = new List<Row>();
            int firstPropertyRow = BaseRowCount - ValueSeriesProperties.Count - 1;
            int productInfoOffset = 3;
            int globalAttributeOffset = 6;

            for (int rowIndex = 0; rowIndex < BaseRowCount; rowIndex++)
            {
                var cells = GenerateEmptyCells(BaseColCount);
                int propertyIndex = rowIndex - firstPropertyRow;
                bool isPropertyRow = propertyIndex >= 0 && propertyIndex < ValueSeriesProperties.Count;

                if (isPropertyRow && GetDateColumn(productData.TimeLineUnit) is int labelColumn)
                {
                    cells[labelColumn].Value = ValueSeriesProperties[propertyIndex];
                    cells[labelColumn].Color = "#E0E0E0";
                }

                for (int columnIndex = 0; columnIndex < columnCount; columnIndex++)
                {
                    if (isPropertyRow && columnIndex < productData.ValueSeries.Count)
                    {
                        cells.Add(GeneratePropertyCell(productData.ValueSeries[columnIndex], productData, propertyIndex));
                    }
                    else if (rowIndex == 1 && columnIndex >= productInfoOffset && columnIndex < globalAttributeOffset)
                    {
                        cells.Add(_cellGenerator.GenerateProductCell(productData.Product, ProductInfoProperties[columnIndex - productInfoOffset]));
                    }
                    else if (rowIndex == 1 && columnIndex >= globalAttributeOffset && columnIndex < globalAttributeOffset + GlobalAttributeProperties.Count)
                    {
                        cells.Add(_cellGenerator.GenerateProductCell(productData.Product, GlobalAttributeProperties[columnIndex - globalAttributeOffset]));
                    }
                    else
                    {
                        cells.Add(_cellGenerator.GenerateEmptyCell());
                    }
                }

                rows.Add(new Row { Cells = cells });
            }

            return rows;
        }

        private Cell GeneratePropertyCell(ValueSeries valueSeries, ProductData productData, int propertyIndex)
        {
            var format = productData.Formats.GetOrDefault(valueSeries.ValueFormatID);
            Cell cell = _cellGenerator.GenerateCellAppearance(valueSeries, null, null, format, null, null);
            cell.Value = typeof(ValueSeries).GetProperty(ValueSeriesProperties[propertyIndex]).GetValue(valueSeries);
            cell.TextAlign = "left";
            if (ValueSeriesProperties[propertyIndex] == "NameShort" && !string.IsNullOrEmpty(valueSeries.NameLong))
            {
                cell.Comment = valueSeries.NameLong;
            }

            if (format != null)
            {
                if (format.BorderToNext == 1)
                {
                    cell.BorderRight = new CellBorder { Color = "#9E9E9E", Size = 2 };
                }

                if (format.BorderToPrevious == 1)
                {
                    cell.BorderLeft = new CellBorder { Color = "#9E9E9E", Size = 2 };
                }
            }

            return cell;
        }

        private List<Row> GenerateDataRows(ProductData productData, int columnCount, DateTime isPastDateComparator, out int pastRowCount)
        {
            var rows = new List<Row>();
            var valuesByValueSeriesID = productData.Values.ToLookup(v => v.ValueSeriesID);
            var valuesByValueSeries = productData.ValueSeries
                .Select(vs => valuesByValueSeriesID.Get(vs.ValueSeriesID).ToDictionary(v => (int)v.TimeID))
                .ToList();
            var lastTimeId = productData.TimeIDs.LastOrDefault();
            var lastDate = new DateTime(2000, 1, 1);
            pastRowCount = 0;

            foreach (var timeId in productData.TimeIDs)
            {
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
                    currentDate = DateTime.MinValue;
                }

                bool isPastDate = currentDate < isPastDateComparator;
                bool isNewPeriod = lastDate.Year != currentDate.Year || (lastDate.Month != currentDate.Month && lastDate.Day != currentDate.Day);
                lastDate = currentDate;
                if (isPastDate && (int)year != 1000)
                {
                    pastRowCount++;
                }

                var timeIdFormat = productData.Formats.GetOrDefault(timeId.FormatID);
                var cells = GenerateEmptyCells(BaseColCount);
                cells[BaseColCount - 3] = _cellGenerator.GenerateDateCell(year, timeId, productData.TimeIDs, timeIdFormat, isPastDate, isNewPeriod, TimelineUnit.Year, true);
                cells[BaseColCount - 2] = _cellGenerator.GenerateDateCell(month, timeId, productData.TimeIDs, timeIdFormat, isPastDate, isNewPeriod, TimelineUnit.Month, true);
                cells[BaseColCount - 1] = _cellGenerator.GenerateDateCell(day, timeId, productData.TimeIDs, timeIdFormat, isPastDate, isNewPeriod, TimelineUnit.Day, true);

                for (int columnIndex = 0; columnIndex < columnCount; columnIndex++)
                {
                    if (columnIndex >= productData.ValueSeries.Count)
                    {
                        cells.Add(_cellGenerator.GenerateEmptyCell());
                        continue;
                    }

                    var valueSeries = productData.ValueSeries[columnIndex];
                    var format = productData.Formats.GetOrDefault(valueSeries.ValueFormatID);
                    var borders = new CellBorders
                    {
                        BorderLeft = format != null && format.BorderToPrevious == 1,
                        BorderRight = format != null && format.BorderToNext == 1,
                        BorderTop = timeIdFormat != null && timeIdFormat.BorderToPrevious == 1,
                        BorderBottom = timeIdFormat != null && timeIdFormat.BorderToNext == 1 && timeId.TimeID != lastTimeId?.TimeID
                    };

                    cells.Add(_cellGenerator.GenerateDataCell(
                        valueSeries,
                        timeId.TimeID,
                        valuesByValueSeries[columnIndex].GetOrDefault((int)timeId.TimeID),
                        productData.ProductListValues.Get(valueSeries.ValueListID),
                        format,
                        productData.Formats,
                        productData.ProductRanges,
                        borders,
                        productData.Culture
                    ));
                }

                rows.Add(new Row { Cells = cells });
            }

            return rows;
        }

        private List<Cell> GenerateEmptyCells(int count)
        {
            var cells = new List<Cell>();
            for (int i = 0; i < count; i++)
            {
                cells.Add(_cellGenerator.GenerateEmptyCell());
            }

            return cells;
        }

        private int? GetDateColumn(TimelineUnit timelineUnit)
        {
            return timelineUnit switch
            {
                TimelineUnit.Year => BaseColCount - 3,
                TimelineUnit.Month => BaseColCount - 2,
                TimelineUnit.Day => BaseColCount - 1,
                _ => null
            };
        }

        private List<int> GenerateHiddenColumns(IList<ValueSeries> valueSeries)
        {
            var hiddenColumns = new List<int>();
            for (int i = 0; i < valueSeries.Count; i++)
            {
                if (valueSeries[i].VisibilityLevel == 0)
                {
                    hiddenColumns.Add(BaseColCount + i);
                }
            }

            for (int i = valueSeries.Count; i < GetColumnCount(valueSeries.Count); i++)
            {
                hiddenColumns.Add(BaseColCount + i);
            }

            return hiddenColumns;
        }

        private List<Column> GenerateColumns(ProductData productData, int columnCount)
        {
            int multiplier = 7;
            var columns = new List<Column>();

            // Base columns are hidden (0 width) except year, month and day.
            for (int i = 0; i < BaseColCount; i++)
            {
                columns.Add(new Column { Width = i >= BaseColCount - 3 ? 8 * multiplier : 0 });
            }

            int valueSeriesColumnWidth = productData.NameShortColumnWidth > 0 ? productData.NameShortColumnWidth : 15 * multiplier;
            for (int i = 0; i < columnCount; i++)
            {
                string effectParameter = i < productData.ValueSeries.Count ? productData.ValueSeries[i].EffectParameter : null;
                int width = !string.IsNullOrEmpty(effectParameter) && int.TryParse(effectParameter.Substring(effectParameter.LastIndexOf('#') + 1), out int customWidth)
                    ? customWidth * multiplier
                    : valueSeriesColumnWidth;
                columns.Add(new Column { Width = width });
            }

            return columns;
        }

        private List<PDTCellComment> GenerateCellComments(ProductData productData)
        {
            var cellComments = new List<PDTCellComment>();
            var valuesByValueSeries = productData.Values.ToLookup(v => v.ValueSeriesID);

            for (int column = 0; column < productData.ValueSeries.Count; column++)
            {
                var comments = valuesByValueSeries.Get(productData.ValueSeries[column].ValueSeriesID)
                    .Where(v => !string.IsNullOrEmpty(v.ValueComment))
                    .ToDictionary(v => v.TimeID);

                for (int row = 0; row < productData.TimeIDs.Count; row++)
                {
                    var value = comments.GetOrDefault(productData.TimeIDs[row].TimeID);
                    if (value != null)
                    {
                        cellComments.Add(new PDTCellComment
                        {
                            Text = value.ValueComment,
                            Row = row + BaseRowCount,
                            Col = column + BaseColCount
                        });
                    }
                }
            }

            return cellComments;
        }
    }
}
