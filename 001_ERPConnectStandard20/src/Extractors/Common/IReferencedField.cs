/*
 * A named field that can build a textual reference hint for display.
 */
using Wellano.Common;

namespace Wellano.Extractors.Common
{
	interface IReferencedField : IHasName
	{
		string CreateGuiReferenceHint();
	}
}
