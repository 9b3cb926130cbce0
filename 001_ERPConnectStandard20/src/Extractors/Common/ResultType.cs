/*
 * Value kinds for result columns, separating exact, maximum and unknown lengths for strings and
 * byte arrays.
 */
namespace Wellano.Extractors.Common
{
	enum ResultType
	{
		Byte,
		Short,
		Int,
		Long,
		Double,
		Decimal,
		NumericString,
		StringLengthMax,
		StringLengthUnknown,
		ByteArrayLengthExact,
		ByteArrayLengthMax,
		ByteArrayLengthUnknown,
		Date,
		ConvertedDate,
		Time,
		TimeStamp
	}
}
