/*
 * Unit in which a length is counted: bytes, characters, digits, or None.
 */
namespace Wellano.Extractors.Common
{
	internal enum LengthUnit
	{
		None,
		Byte,
		Character,
		Digit
	}
}
