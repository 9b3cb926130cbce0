using System;
using System.Globalization;

namespace Wellano.Common
{
	/// <summary>
	/// Extension methods for characters and time spans.
	/// </summary>
	internal static class CharExtensions
	{
		internal static bool IsAsciiDigit(this char value)
		{
			return value >= '0' && value <= '9';
		}

		internal static int AsciiDigitToInt(this char value)
		{
			return value - '0';
		}

		/// <summary>
		/// Formats the time span as an ISO 8601 duration of the form PThhHmmMss.fffS (hours not folded into days).
		/// </summary>
		internal static string ToIso8601Duration(this TimeSpan value)
		{
			return string.Format(CultureInfo.InvariantCulture, "PT{0:00}H{1:00}M{2:00}.{3:000}S",
				(int)value.TotalHours, value.Minutes, value.Seconds, value.Milliseconds);
		}
	}
}
