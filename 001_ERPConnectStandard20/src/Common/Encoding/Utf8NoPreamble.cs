using System.Text;

namespace Wellano.Common.Encoding
{
	/// <summary>
	/// UTF-8 without byte order mark.
	/// </summary>
	internal static class Utf8NoPreamble
	{
		internal static readonly UTF8Encoding Instance = new UTF8Encoding(false);
	}
}
