/*
 * Aggregate functions that can be applied to a column, with None as the zero default.
 */
namespace Wellano.Extractors.Table
{
	internal enum AggregateFunction
	{
		None,
		MAX,
		MIN,
		SUM,
		AVG,
		COUNT
	}
}
