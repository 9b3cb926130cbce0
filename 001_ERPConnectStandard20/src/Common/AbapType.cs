/*
 * Enumerates ABAP data types, from fixed-size integers and floats through strings, dates and
 * packed numbers to timestamps, with None as zero.
 */
namespace Wellano.Common
{
	enum AbapType
	{
		None,
		OneByteInteger,
		TwoByteInteger,
		FourByteInteger,
		EightByteInteger,
		FloatingPoint,
		ByteSequence,
		CharacterString,
		NumericCharacterString,
		Date,
		Time,
		PackedNumber,
		ByteSequenceOfVariableLength,
		CharacterStringOfVariableLength,
		DecimalFloatingPoint16,
		DecimalFloatingPoint34,
		TimeStamp
	}
}
