/*
 * Public enums for query selection criteria: entry kind, comparison option, include or exclude
 * sign, and work area.
 */
using ERPConnect;

namespace ERPConnect.Queries
{
	public enum Kind
	{
		SelectOption,
		Parameter
	}
	public enum RangeOption
	{
		Equals,
		NotEquals,
		GreaterThan,
		LessThan,
		GreaterThanOrEqualTo,
		LessThanOrEqualTo,
		Between,
		NotBetween,
		MatchesPattern,
		NotMatchesPattern
	}
	public enum Sign
	{
		Include,
		Exclude
	}
	public enum WorkSpace
	{
		StandardArea,
		GlobalArea
	}

}
