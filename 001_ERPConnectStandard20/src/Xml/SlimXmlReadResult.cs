/*
 * Outcomes of one XML reader step, including EOF and self-closing empty element tags.
 */
namespace Wellano.Xml
{
	internal enum SlimXmlReadResult
	{
		None,
		StartTag,
		Content,
		EndTag,
		EOF,
		EmptyElementTag
	}
}
