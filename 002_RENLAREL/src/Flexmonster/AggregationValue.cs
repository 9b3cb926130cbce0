namespace RENLAREL.Flexmonster;

/// <summary>
/// A value of a pivot query: the field and the aggregation applied to it (see <see cref="JsonConverters.ValuesJsonConverter"/>).
/// </summary>
public class AggregationValue
{
    public string UniqueName { get; set; }
    public string Func { get; set; } = "sum";
}
