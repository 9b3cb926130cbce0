/*
 * Four ways of forming column names from codes and texts.
 */
namespace Wellano.Extractors.Common
{
	internal enum ColumnNameStyle
	{
		Code,
		PrefixedCode,
		CodeAndText,
		TextAndCode
	}
}
