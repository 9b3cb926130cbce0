/*
 * Contract for producing a deep copy, returned as an untyped object.
 */
namespace Wellano.Extractors.Common
{
	interface IDeepCopyable
	{
		object ObjectCopyDeep();
	}
}
