using ERPConnect.Queries;

namespace ERPConnect.BW
{
	/// <summary>
	/// One selection range: sign, option and values.
	/// </summary>
	public class Range
	{
		public Sign Sign { get; set; } = Sign.Include;

		public RangeOption Option { get; set; } = RangeOption.Equals;

		public string LowValue { get; set; } = string.Empty;

		public string HighValue { get; set; } = string.Empty;
	}
}
