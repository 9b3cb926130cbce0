/*
 * Declares the builder of Cell objects for the PDT spreadsheet: empty cells, cells for a product
 * property, data cells for a value series at a time ID, and date cells along a timeline.
 */
using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.Enum;
using RENLAREL.Models.Planning.PDT;

namespace RENLAREL.Services.Planning.PDT.Generators
{
	public interface ICellGenerator
	{
        Cell GenerateEmptyCell();

        Cell GenerateProductCell(Product product, string property);

        Cell GenerateDataCell(ValueSeries valueSeries, long timeID, object value, IEnumerable<ProductListValue> productListValues, Format format, Dictionary<string, Format> formats, List<ProductRange> productRanges, CellBorders cellBorders, string culture);

        Cell GenerateDateCell(object value, TimeId timeId, IEnumerable<TimeId> timeIds, Format format, bool isPast, bool isSeparator, TimelineUnit timeLineUnit, bool isVertical = false);

        /// <summary>
        /// Every argument after the value series is optional, so this can be called with a value
        /// series alone; unlike GenerateDataCell, it takes no value or culture.
        /// </summary>
        Cell GenerateCellAppearance(ValueSeries valueSeries, long? timeID = default, IEnumerable<ProductListValue>? productListValues = default, Format format = default, Dictionary<string, Format>? formats = default, List<ProductRange>? productRanges = default, CellBorders? cellBorders = default);
    }
}
