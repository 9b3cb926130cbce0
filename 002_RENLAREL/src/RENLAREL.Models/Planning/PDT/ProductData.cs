using RENLAREL.Models.Planning.Enum;

namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// Everything a product data table is generated from.
/// </summary>
public class ProductData
{
    public PlanningContext Context { get; set; }
    public Product Product { get; set; }
    public List<TimeId> TimeIDs { get; set; } = new();
    public List<ValueSeries> ValueSeries { get; set; } = new();
    public IReadOnlyCollection<ValueModel> Values { get; set; }
    public ILookup<string,ProductListValue> ProductListValues { get; set; }
    public Dictionary<string,Format> Formats { get; set; } = new();
    public List<ProductRange> ProductRanges { get; set; } = new();
    public string Culture { get; set; }
    public TimelineUnit TimeLineUnit { get; set; }
    public bool IsHorizontal { get; set; }
    public bool AutoScroll { get; set; }
    public bool ValueSeriesHidden { get; set; }
    public bool GridLinesHidden { get; set; }
    public int FixedOffsetSeries { get; set; }
    public int FixedOffsetTimeline { get; set; }
    public int NameShortColumnWidth { get; set; }
}
