/*
 * Token kinds one JSON reader step can report, with None as zero.
 */
namespace Wellano.Json
{
	internal enum JsonReadResult
	{
		None,
		EOF,
		StartObject,
		EndObject,
		StartArray,
		EndArray,
		Name,
		Number,
		String,
		True,
		False,
		Null,
		MemberOrElement
	}
}
