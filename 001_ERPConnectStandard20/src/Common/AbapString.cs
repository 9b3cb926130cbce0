/*
 * Converts raw text values into typed .NET values chosen by an AbapType tag. It parses with the
 * invariant culture and explicit NumberStyles masks, so thousands separators, currency symbols
 * and, for integers, decimal points are rejected. Parse dispatches to the per-kind helpers and
 * narrows integer results with checked casts, so out-of-range input raises OverflowException. The
 * numeric and byte helpers reject null or empty input with ArgumentNullOrEmptyException, while
 * ParseBoolean and the character branches of Parse accept an empty string.
 */
using System;
using System.Globalization;

namespace Wellano.Common {
    internal static class AbapString {
        /// <summary>
        /// Only surrounding whitespace is allowed, so a sign such as "-1" or even "+1" fails with
        /// FormatException.
        /// </summary>
        private const NumberStyles UnsignedIntegerStyles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite;
        /// <summary>
        /// Signs may lead or trail, so "12-" parses as -12.
        /// </summary>
        private const NumberStyles SignedIntegerStyles = NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingSign | NumberStyles.AllowTrailingWhite;
        private const NumberStyles PackedNumberStyles = NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingSign | NumberStyles.AllowTrailingWhite;
        /// <summary>
        /// Adds exponents to the packed-number rules, so "1.5E3" parses as 1500.
        /// </summary>
        private const NumberStyles FloatingPointStyles = NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingSign | NumberStyles.AllowTrailingWhite;

        public static int ParseUnsignedInteger(string value) {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentNullOrEmptyException(nameof(value));

            return int.Parse(value, UnsignedIntegerStyles, CultureInfo.InvariantCulture);
        }

        public static long ParseSignedInteger(string value) {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentNullOrEmptyException(nameof(value));

            return long.Parse(value, SignedIntegerStyles, CultureInfo.InvariantCulture);
        }

        public static decimal ParsePackedNumber(string value) {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentNullOrEmptyException(nameof(value));

            // Every comma becomes a decimal point, so "3,14" parses as 3.14. Group separators are
            // not allowed, so "1,234.5" turns into "1.234.5" and fails.
            value = value.Replace(',', '.');
            return decimal.Parse(value, PackedNumberStyles, CultureInfo.InvariantCulture);
        }

        public static double ParseFloatingPoint(string value) {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentNullOrEmptyException(nameof(value));

            value = value.Replace(',', '.');
            return double.Parse(value, FloatingPointStyles, CultureInfo.InvariantCulture);
        }

        public static byte[] ParseByteSequence(string value) {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentNullOrEmptyException(nameof(value));

            // Surrounding whitespace is removed before the hex text is handed to StringHelper.
            value = value.Trim();
            return StringHelper.ParseHexString(value);
        }

        /// <summary>
        /// Follows a single-character flag convention: an empty string or a space is false, any
        /// other single character such as "X" is true, and longer input throws.
        /// </summary>
        public static bool ParseBoolean(string value) {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            if (value.Length > 1)
                throw new ArgumentOutOfRangeException(nameof(value), value, "maximum length is 1");

            return value.Length != 0 && ' ' != value[0];
        }


        /// <summary>
        /// Accepts exactly six digits in HHMMSS form and returns false instead of throwing on bad
        /// input, leaving timeSpanVal at zero. For example, "235959" gives 23:59:59, while "240000"
        /// or "12:30" give false.
        /// </summary>
        public static bool TryParseTime(string value, out TimeSpan timeSpanVal) {
            timeSpanVal = TimeSpan.Zero;

            if (value.Length != 6)
                return false;

            // NumberStyles.None rejects signs and whitespace, so a field such as " 5" or "+5"
            // fails.
            if (!int.TryParse(value.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var hours))
                return false;

            if (hours < 0 || hours > 23)
                return false;

            if (!int.TryParse(value.Substring(2, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var minutes))
                return false;

            if (minutes < 0 || minutes > 59)
                return false;

            if (!int.TryParse(value.Substring(4, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var seconds))
                return false;

            if (seconds < 0 || seconds > 59)
                return false;

            try {
                timeSpanVal = new TimeSpan(hours, minutes, seconds);
            } catch (Exception) {
                return false;
            }

            return true;
        }

        public static object Parse(string value, AbapType abapType) {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            switch (abapType) {
                case AbapType.CharacterString:
                case AbapType.NumericCharacterString:
                case AbapType.Date:
                case AbapType.Time:
                case AbapType.CharacterStringOfVariableLength:
                    // Character-like types, including Date and Time, stay strings and only pass
                    // through TrimEndSpace; they are not converted to DateTime or TimeSpan here.
                    return value.TrimEndSpace();
                case AbapType.PackedNumber:
                    return ParsePackedNumber(value);
                case AbapType.FourByteInteger:
                    // Parsed as a long and then narrowed, so "3000000000" parses but throws
                    // OverflowException at the checked cast.
                    return checked((int)ParseSignedInteger(value));
                case AbapType.FloatingPoint:
                    return ParseFloatingPoint(value);
                case AbapType.ByteSequence:
                case AbapType.ByteSequenceOfVariableLength:
                    return ParseByteSequence(value);
                case AbapType.TwoByteInteger:
                    return checked((short)ParseSignedInteger(value));
                case AbapType.OneByteInteger:
                    // Uses the unsigned parser: "255" works, "256" overflows at the cast, and "-1"
                    // fails with FormatException.
                    return checked((byte)ParseUnsignedInteger(value));
                case AbapType.EightByteInteger:
                    return ParseSignedInteger(value);

                default:
                    throw new ArgumentOutOfRangeException(nameof(abapType));
            }
        }

        public static string ReplaceStar(string value, string starReplacement) {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentNullOrEmptyException(nameof(value));

            // Only a leading star is replaced: ReplaceStar("*AB", "X") returns "XAB", while "A*B"
            // is returned unchanged.
            if (value[0] == '*')
                return starReplacement + value.Substring(1);

            return value;
        }
    }

    internal sealed class ArgumentNullOrEmptyException : ArgumentException {
        public ArgumentNullOrEmptyException(string parameterName) : base("argument cannot be null or empty", parameterName) {}
    }
}
