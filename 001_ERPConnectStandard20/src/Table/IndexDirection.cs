/*
 * Sort direction for an index: ascending, descending, or None as zero.
 */
namespace Wellano.Extractors.Table
{
	internal enum IndexDirection
	{
		None,
		Ascending,
		Descending
	}
}
