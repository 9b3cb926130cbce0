using System.Text;

namespace Wellano.Common.Encoding
{
	/// <summary>
	/// UTF-16 little endian without byte order mark.
	/// </summary>
	internal static class Utf16LeNoBom
	{
		internal static readonly UnicodeEncoding Instance = new UnicodeEncoding(false, false);
	}
}
