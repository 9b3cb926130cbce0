using System;
using System.Globalization;

namespace Wellano.Common
{
	/// <summary>
	/// String helpers shared by the library.
	/// </summary>
	internal static class StringHelper
	{
		/// <summary>
		/// Number format with a dot as decimal separator and no group separator.
		/// </summary>
		internal static readonly NumberFormatInfo DecimalFormatDot = new NumberFormatInfo { NumberDecimalSeparator = ".", NumberGroupSeparator = string.Empty };

		/// <summary>
		/// Trims the value; null if it is null or empty afterwards.
		/// </summary>
		internal static string TrimNull(this string value)
		{
			if (value == null)
				return null;
			value = value.Trim();
			return value.Length == 0 ? null : value;
		}

		/// <summary>
		/// Trims and upper-cases the value; null if it is null or empty afterwards.
		/// </summary>
		internal static string ToUpperTrimNull(this string value)
		{
			return TrimNull(value)?.ToUpperInvariant();
		}

		/// <summary>
		/// Removes trailing blanks (only ' ').
		/// </summary>
		internal static string TrimEndSpace(this string value)
		{
			return value?.TrimEnd(' ');
		}

		/// <summary>
		/// Parses a string of hexadecimal digit pairs into bytes.
		/// </summary>
		internal static byte[] ParseHexString(string value)
		{
			if (value == null)
				return null;
			value = value.Trim();
			if (value.Length % 2 != 0)
				throw new FormatException("odd number of hexadecimal digits");
			var result = new byte[value.Length / 2];
			for (int i = 0; i < result.Length; i++)
				result[i] = byte.Parse(value.Substring(2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
			return result;
		}
	}
}
