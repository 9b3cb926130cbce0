/*
 * Join kinds for combining tables; Inner is zero and so the default.
 */
namespace Wellano.Extractors.Table
{
	internal enum JoinOperator
	{
		Inner,
		Outer
	}
}
