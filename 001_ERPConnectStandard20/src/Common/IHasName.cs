/*
 * Interface for any object with a readable and writable Name string.
 */
namespace Wellano.Common
{
	interface IHasName
	{
		string Name { get; set; }
	}
}
