using System.Collections.ObjectModel;

using ERPConnect.Queries;

namespace ERPConnect.BW
{
	/// <summary>
	/// A list of selection ranges.
	/// </summary>
	public class RangeCollection : Collection<Range>
	{
		public Range Add(Sign sign, RangeOption option, string lowValue)
		{
			return Add(sign, option, lowValue, string.Empty);
		}

		public Range Add(Sign sign, RangeOption option, string lowValue, string highValue)
		{
			var range = new Range { Sign = sign, Option = option, LowValue = lowValue, HighValue = highValue };
			Add(range);
			return range;
		}
	}
}
