/*
 * Describes one column of an ABAP table or structure, and converts its type and length between
 * several notations: single-character type IDs, ERPConnect RFCTYPE values, DDIC type names, .NET
 * types, and byte, string, DDIC and formatted lengths. The static converters are table lookups
 * plus a switch for the types whose size depends on the column length. They throw
 * ArgumentOutOfRangeException for negative lengths or for types with no rule. Instances keep
 * nullable backing fields, so a default value is stored as null and fixed lengths are derived from
 * the tables. The type must be set before length and decimal count, because those setters read the
 * current type; the constructor chain, JSON reading and writing, and Merge all follow that order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Wellano.Common;
using Wellano.Json;
using ERPConnect;

namespace Wellano.Extractors.Common
{
    [SuppressMessage("GlobalException", "RethrowGlobalExceptionsRule"), SuppressMessage("Member", "MemberMustValidateArgumentsRule")]
    internal class AbapColumn : JsonSerializableObject, IDeepCopyable, IHasName
    {
        /// <summary>
        /// Case-sensitive: 'C' maps to CharacterString, but 'c' finds no entry, so FromAbapTypeId
        /// returns None. 'P' and 'p' are different types.
        /// </summary>
        private static readonly Dictionary<char, AbapType> FromAbapTypeIdMap = new Dictionary<char, AbapType>
        {
            { 'b', AbapType.OneByteInteger },
            { 'C', AbapType.CharacterString },
            { 'D', AbapType.Date },
            { 'F', AbapType.FloatingPoint },
            { 'e', AbapType.DecimalFloatingPoint34 },
            { 'a', AbapType.DecimalFloatingPoint16 },
            { 'g', AbapType.CharacterStringOfVariableLength },
            { 'I', AbapType.FourByteInteger },
            { 'N', AbapType.NumericCharacterString },
            { 'P', AbapType.PackedNumber },
            { 's', AbapType.TwoByteInteger },
            { 'T', AbapType.Time },
            { 'X', AbapType.ByteSequence },
            { 'y', AbapType.ByteSequenceOfVariableLength },
            { '8', AbapType.EightByteInteger },
            { 'p', AbapType.TimeStamp }
        };

        /// <summary>
        /// Holds the same pairs as FromAbapTypeIdMap in reverse; both maps must be edited together
        /// so that ToAbapTypeId and FromAbapTypeId round-trip.
        /// </summary>
        private static readonly Dictionary<AbapType, char> ToAbapTypeIdMap = new Dictionary<AbapType, char>
        {
            { AbapType.ByteSequence, 'X' },
            { AbapType.ByteSequenceOfVariableLength, 'y' },
            { AbapType.CharacterString, 'C' },
            { AbapType.CharacterStringOfVariableLength, 'g' },
            { AbapType.Date, 'D' },
            { AbapType.FloatingPoint, 'F' },
            { AbapType.FourByteInteger, 'I' },
            { AbapType.NumericCharacterString, 'N' },
            { AbapType.OneByteInteger, 'b' },
            { AbapType.PackedNumber, 'P' },
            { AbapType.Time, 'T' },
            { AbapType.TwoByteInteger, 's' },
            { AbapType.EightByteInteger, '8' },
            { AbapType.DecimalFloatingPoint16, 'a' },
            { AbapType.DecimalFloatingPoint34, 'e' },
            { AbapType.TimeStamp, 'p' },
        };

        /// <summary>
        /// Maps ERPConnect RFC field types to AbapType; ToRfcTypeMap is its exact inverse, so a new
        /// type needs an entry in both.
        /// </summary>
        private static readonly Dictionary<RFCTYPE, AbapType> FromRfcTypeMap = new Dictionary<RFCTYPE, AbapType>
        {
            { RFCTYPE.BCD, AbapType.PackedNumber },
            { RFCTYPE.BYTE, AbapType.ByteSequence },
            { RFCTYPE.CHAR, AbapType.CharacterString },
            { RFCTYPE.DATE, AbapType.Date },
            { RFCTYPE.FLOAT, AbapType.FloatingPoint },
            { RFCTYPE.INT, AbapType.FourByteInteger },
            { RFCTYPE.INT1, AbapType.OneByteInteger },
            { RFCTYPE.INT2, AbapType.TwoByteInteger },
            { RFCTYPE.NUM, AbapType.NumericCharacterString },
            { RFCTYPE.STRING, AbapType.CharacterStringOfVariableLength },
            { RFCTYPE.TIME, AbapType.Time },
            { RFCTYPE.XSTRING, AbapType.ByteSequenceOfVariableLength },
            { RFCTYPE.INT8, AbapType.EightByteInteger },
            { RFCTYPE.DECF16, AbapType.DecimalFloatingPoint16 },
            { RFCTYPE.DECF34, AbapType.DecimalFloatingPoint34 },
            { RFCTYPE.UTCLONG, AbapType.TimeStamp }
        };

        private static readonly Dictionary<AbapType, RFCTYPE> ToRfcTypeMap = new Dictionary<AbapType, RFCTYPE>
        {
            { AbapType.ByteSequence, RFCTYPE.BYTE },
            { AbapType.ByteSequenceOfVariableLength, RFCTYPE.XSTRING },
            { AbapType.CharacterString, RFCTYPE.CHAR },
            { AbapType.CharacterStringOfVariableLength, RFCTYPE.STRING },
            { AbapType.Date, RFCTYPE.DATE },
            { AbapType.FloatingPoint, RFCTYPE.FLOAT },
            { AbapType.FourByteInteger, RFCTYPE.INT },
            { AbapType.NumericCharacterString, RFCTYPE.NUM },
            { AbapType.OneByteInteger, RFCTYPE.INT1 },
            { AbapType.PackedNumber, RFCTYPE.BCD },
            { AbapType.Time, RFCTYPE.TIME },
            { AbapType.TwoByteInteger, RFCTYPE.INT2 },
            { AbapType.EightByteInteger, RFCTYPE.INT8 },
            { AbapType.DecimalFloatingPoint16, RFCTYPE.DECF16 },
            { AbapType.DecimalFloatingPoint34, RFCTYPE.DECF34 },
            { AbapType.TimeStamp, RFCTYPE.UTCLONG },
        };

        /// <summary>
        /// Several dictionary type names collapse onto one AbapType (CHAR, CLNT, CUKY, LANG and
        /// UNIT all become CharacterString), so this mapping runs one way only. Keys are upper case
        /// because FromDdicType upper-cases its input before the lookup.
        /// </summary>
        private static readonly Dictionary<string, AbapType> FromDdicTypeMap = new Dictionary<string, AbapType>
        {
            { "ACCP", AbapType.NumericCharacterString },
            { "CHAR", AbapType.CharacterString },
            { "CLNT", AbapType.CharacterString },
            { "CUKY", AbapType.CharacterString },
            { "CURR", AbapType.PackedNumber },
            { "DATN", AbapType.Date },
            { "DATS", AbapType.Date },
            { "DEC", AbapType.PackedNumber },
            { "FLTP", AbapType.FloatingPoint },
            { "D34D", AbapType.DecimalFloatingPoint34 },
            { "D34N", AbapType.DecimalFloatingPoint34 },
            { "D34R", AbapType.DecimalFloatingPoint34 },
            { "D34S", AbapType.DecimalFloatingPoint34 },
            { "D16D", AbapType.DecimalFloatingPoint16 },
            { "D16N", AbapType.DecimalFloatingPoint16 },
            { "D16R", AbapType.DecimalFloatingPoint16 },
            { "D16S", AbapType.DecimalFloatingPoint16 },
            { "INT1", AbapType.OneByteInteger },
            { "INT2", AbapType.TwoByteInteger },
            { "INT4", AbapType.FourByteInteger },
            { "INT8", AbapType.EightByteInteger },
            { "LANG", AbapType.CharacterString },
            { "LCHR", AbapType.CharacterString },
            { "LRAW", AbapType.ByteSequence },
            { "NUMC", AbapType.NumericCharacterString },
            { "PREC", AbapType.TwoByteInteger },
            { "QUAN", AbapType.PackedNumber },
            { "RAW", AbapType.ByteSequence },
            { "RAWSTRING", AbapType.ByteSequenceOfVariableLength },
            { "SSTR", AbapType.CharacterStringOfVariableLength },
            { "SSTRING", AbapType.CharacterStringOfVariableLength },
            { "STRG", AbapType.CharacterStringOfVariableLength },
            { "STRING", AbapType.CharacterStringOfVariableLength },
            { "TIMN", AbapType.Time },
            { "TIMS", AbapType.Time },
            { "UNIT", AbapType.CharacterString },
            { "UTCL", AbapType.TimeStamp },
            { "UTCLONG", AbapType.TimeStamp },
        };

        private static readonly Dictionary<AbapType, Type> ToDotNetTypeMap = new Dictionary<AbapType, Type>
        {
            { AbapType.ByteSequence, typeof (string) },
            { AbapType.ByteSequenceOfVariableLength, typeof (string) },
            { AbapType.CharacterString, typeof (string) },
            { AbapType.CharacterStringOfVariableLength, typeof (string) },
            { AbapType.Date, typeof (string) },
            { AbapType.FloatingPoint, typeof (double) },
            { AbapType.FourByteInteger, typeof (int) },
            { AbapType.NumericCharacterString, typeof (string) },
            { AbapType.OneByteInteger, typeof (byte) },
            { AbapType.PackedNumber, typeof (decimal) },
            { AbapType.Time, typeof (string) },
            { AbapType.TwoByteInteger, typeof (short) },
            { AbapType.EightByteInteger, typeof (long) },
            { AbapType.DecimalFloatingPoint16, typeof (byte[]) },
            { AbapType.DecimalFloatingPoint34, typeof (byte[]) },
        };

        /// <summary>
        /// Membership in this map marks a type as fixed-length. The AbapType and Length setters
        /// discard any stored length for these types, and the Length getter falls back to this
        /// value. FromByteLength, FromStringLength and FromDdicLength return it whatever length
        /// they are given. For example, a Date column always reports Length 8.
        /// </summary>
        private static readonly Dictionary<AbapType, int> ToLengthMap = new Dictionary<AbapType, int>
        {
            { AbapType.Date, 8},
            { AbapType.FloatingPoint, 8 },
            { AbapType.FourByteInteger, 4 },
            { AbapType.OneByteInteger, 1 },
            { AbapType.Time, 6 },
            { AbapType.TwoByteInteger, 2 },
            { AbapType.EightByteInteger, 8 },
            { AbapType.DecimalFloatingPoint16, 8 },
            { AbapType.DecimalFloatingPoint34, 16 },
            { AbapType.TimeStamp, 8 },
        };

        /// <summary>
        /// Read by the LengthUnit property through the indexer, so an AbapType value without an
        /// entry throws KeyNotFoundException. None has its own entry, so an untyped column reports
        /// LengthUnit.None. PackedNumber is counted in digits, which is why its byte conversions
        /// halve or double.
        /// </summary>
        private static readonly Dictionary<AbapType, LengthUnit> ToLengthUnitMap = new Dictionary<AbapType, LengthUnit>
        {
            { AbapType.ByteSequence, LengthUnit.Byte },
            { AbapType.ByteSequenceOfVariableLength, LengthUnit.Byte },
            { AbapType.CharacterString, LengthUnit.Character },
            { AbapType.CharacterStringOfVariableLength, LengthUnit.Character },
            { AbapType.Date, LengthUnit.Character },
            { AbapType.FloatingPoint, LengthUnit.Byte },
            { AbapType.FourByteInteger, LengthUnit.Byte },
            { AbapType.None, LengthUnit.None },
            { AbapType.NumericCharacterString, LengthUnit.Character },
            { AbapType.OneByteInteger, LengthUnit.Byte },
            { AbapType.PackedNumber, LengthUnit.Digit },
            { AbapType.Time, LengthUnit.Character },
            { AbapType.TwoByteInteger, LengthUnit.Byte },
            { AbapType.EightByteInteger, LengthUnit.Byte },
            { AbapType.DecimalFloatingPoint16, LengthUnit.Byte },
            { AbapType.DecimalFloatingPoint34, LengthUnit.Byte },
            { AbapType.TimeStamp, LengthUnit.Byte },
        };

        /// <summary>
        /// Byte lengths on a Unicode system. Date and Time are multiplied by sizeof(char), giving
        /// 16 and 12 bytes, while both variable-length types get a fixed 8. Character, numeric,
        /// packed and raw types are handled by the switch in ToByteLength and need no entry.
        /// </summary>
        private static readonly Dictionary<AbapType, int> ToUnicodeByteLengthMap = new Dictionary<AbapType, int>
        {
            { AbapType.ByteSequenceOfVariableLength, 8 },
            { AbapType.CharacterStringOfVariableLength, 8 },
            { AbapType.Date, 8 * sizeof (char) },
            { AbapType.FloatingPoint, 8 },
            { AbapType.FourByteInteger, 4 },
            { AbapType.OneByteInteger, 1 },
            { AbapType.Time, 6 * sizeof (char) },
            { AbapType.TwoByteInteger, 2 },
            { AbapType.EightByteInteger, 8 },
            { AbapType.DecimalFloatingPoint16, 8 },
            { AbapType.DecimalFloatingPoint34, 16 },
            { AbapType.TimeStamp, 8 }
        };

        /// <summary>
        /// Same keys as ToUnicodeByteLengthMap but with one byte per character, so Date is 8 and
        /// Time is 6. ToByteLength picks between the two maps with its isUnicodeSystem flag.
        /// </summary>
        private static readonly Dictionary<AbapType, int> ToNonUnicodeByteLengthMap = new Dictionary<AbapType, int>
        {
            { AbapType.ByteSequenceOfVariableLength, 8 },
            { AbapType.CharacterStringOfVariableLength, 8 },
            { AbapType.Date, 8 },
            { AbapType.FloatingPoint, 8 },
            { AbapType.FourByteInteger, 4 },
            { AbapType.OneByteInteger, 1 },
            { AbapType.Time, 6 },
            { AbapType.TwoByteInteger, 2 },
            { AbapType.EightByteInteger, 8 },
            { AbapType.DecimalFloatingPoint16, 8 },
            { AbapType.DecimalFloatingPoint34, 16 },
            { AbapType.TimeStamp, 8 }
        };

        /// <summary>
        /// Fixed text widths that ToStringLength uses for types whose width does not depend on the
        /// column length; FloatingPoint, for example, always reports 24 characters.
        /// </summary>
        private static readonly Dictionary<AbapType, int> ToStringLengthMap = new Dictionary<AbapType, int>
        {
            { AbapType.Date, 8 },
            { AbapType.FloatingPoint, 24 },
            { AbapType.FourByteInteger, 11 },
            { AbapType.OneByteInteger, 3 },
            { AbapType.Time, 6 },
            { AbapType.TwoByteInteger, 6 },
            { AbapType.EightByteInteger, 20 },
            { AbapType.DecimalFloatingPoint16, 24 },
            { AbapType.DecimalFloatingPoint34, 46 },
            { AbapType.TimeStamp, 30 },
        };

        /// <summary>
        /// Used by ToDdicLength. TimeStamp has no entry here, so ToDdicLength and the DdicLength
        /// property throw for a TimeStamp column.
        /// </summary>
        private static readonly Dictionary<AbapType, int> ToDdicLengthMap = new Dictionary<AbapType, int>(8)
        {
            { AbapType.Date, 8 },
            { AbapType.FloatingPoint, 16 },
            { AbapType.FourByteInteger, 10 },
            { AbapType.OneByteInteger, 3 },
            { AbapType.Time, 6 },
            { AbapType.TwoByteInteger, 5 },
            { AbapType.EightByteInteger, 19 },
            { AbapType.DecimalFloatingPoint16, 15 },
            { AbapType.DecimalFloatingPoint34, 31 },
        };

        /// <summary>
        /// Used by ToFormattedLength. Date and Time get 10 and 8 here, which is two more than their
        /// widths in ToStringLengthMap.
        /// </summary>
        private static readonly Dictionary<AbapType, int> ToFormattedLengthMap = new Dictionary<AbapType, int>(8)
        {
            { AbapType.Date, 10},
            { AbapType.FloatingPoint, 22 },
            { AbapType.FourByteInteger, 10 },
            { AbapType.OneByteInteger, 3 },
            { AbapType.Time, 8 },
            { AbapType.TwoByteInteger, 5 },
            { AbapType.EightByteInteger, 20 },
            { AbapType.DecimalFloatingPoint16, 24 },
            { AbapType.DecimalFloatingPoint34, 46 },
            { AbapType.TimeStamp, 30 },
        };

        /// <summary>
        /// Normally set through the Name setter and its ToUpperTrimNull call; the copy constructor
        /// and Merge assign it directly and skip that step.
        /// </summary>
        private string name;
        private string description;
        /// <summary>
        /// Setting AbapType.None stores null here. WriteJsonFields and Merge pass this raw nullable
        /// value on.
        /// </summary>
        private AbapType? abapType;
        /// <summary>
        /// Null means the length comes from ToLengthMap for fixed types, or is 0 otherwise. The
        /// Length and AbapType setters, the copy constructor and Merge are the only places that
        /// change it.
        /// </summary>
        private int? length;
        /// <summary>
        /// Null for zero and for any type other than PackedNumber; the setter never stores a
        /// negative value.
        /// </summary>
        private int? decimalCount;
        /// <summary>
        /// Holds only true or null, so IsPrimaryKey tests HasValue rather than the value.
        /// </summary>
        private bool? isPrimaryKey;
        /// <summary>
        /// The IsSelected setter stores only true or null; Merge relies on that when it combines
        /// two selections.
        /// </summary>
        private bool? isSelected;

        /// <summary>
        /// Reverse of FromAbapTypeId. Returns null for None, or for any type missing from
        /// ToAbapTypeIdMap, instead of throwing.
        /// </summary>
        public static char? ToAbapTypeId(AbapType abapType)
        {
            char abapTypeId;
            return ToAbapTypeIdMap.TryGetValue(abapType, out abapTypeId) ? (char?)abapTypeId : null;
        }

        /// <summary>
        /// Returns null rather than throwing when no .NET type is mapped, for example for
        /// TimeStamp, so callers must handle null.
        /// </summary>
        public static Type ToDotNetType(AbapType abapType)
        {
            Type dotNetType;
            return ToDotNetTypeMap.TryGetValue(abapType, out dotNetType) ? dotNetType : null;
        }

        /// <summary>
        /// Exact, case-sensitive match: 'P' gives PackedNumber, 'p' gives TimeStamp, and an unknown
        /// character gives None.
        /// </summary>
        public static AbapType FromAbapTypeId(char abapTypeId)
        {
            AbapType abapType;
            return FromAbapTypeIdMap.TryGetValue(abapTypeId, out abapType) ? abapType : AbapType.None;
        }

        /// <summary>
        /// Trims first, then accepts exactly one remaining character. " N " gives
        /// NumericCharacterString, while null, whitespace-only and "NN" give None.
        /// </summary>
        public static AbapType FromAbapTypeId(string abapTypeId)
        {
            if (abapTypeId == null)
            {
                return AbapType.None;
            }
            abapTypeId = abapTypeId.Trim();
            if (string.IsNullOrEmpty(abapTypeId) || 1 < abapTypeId.Length)
            {
                return AbapType.None;
            }
            return FromAbapTypeId(abapTypeId[0]);
        }

        /// <summary>
        /// Trims and upper-cases before the lookup, so " dats " gives Date. Null, blank and unknown
        /// names give None rather than throwing.
        /// </summary>
        public static AbapType FromDdicType(string ddicType)
        {
            if (ddicType == null)
            {
                return AbapType.None;
            }
            ddicType = ddicType.Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(ddicType))
            {
                return AbapType.None;
            }
            AbapType abapType;
            return FromDdicTypeMap.TryGetValue(ddicType, out abapType) ? abapType : AbapType.None;
        }

        /// <summary>
        /// Returns null for None, or for any type not in ToRfcTypeMap.
        /// </summary>
        public static RFCTYPE? ToRfcType(AbapType abapType)
        {
            RFCTYPE rfcType;
            return ToRfcTypeMap.TryGetValue(abapType, out rfcType) ? (RFCTYPE?)rfcType : null;
        }

        /// <summary>
        /// Unknown RFC types fall back to None, and FromByteLength then throws for None.
        /// </summary>
        public static AbapType FromRfcType(RFCTYPE rfcType)
        {
            AbapType abapType;
            return FromRfcTypeMap.TryGetValue(rfcType, out abapType) ? abapType : AbapType.None;
        }

        /// <summary>
        /// Turns a byte length from RFC metadata into a column length, in the unit given by
        /// ToLengthUnitMap. Character types halve on Unicode systems: 20 bytes become 10
        /// characters, and stay 20 otherwise. Packed numbers hold two digits per byte, less one, so
        /// 8 bytes give 15 digits. Fixed types ignore byteLength and return their ToLengthMap
        /// value. Everything else throws, including None and both variable-length types.
        /// </summary>
        public static int FromByteLength(AbapType abapType, int byteLength, bool isUnicodeSystem)
        {
            if (byteLength < 0)
            {
                throw new ArgumentOutOfRangeException("byteLength", "cannot be negative");
            }
            switch (abapType)
            {
                case AbapType.CharacterString:
                case AbapType.NumericCharacterString:
                    // A zero-byte character field is reported as length 1, so the result can still
                    // be passed to the Length setter, which rejects zero for these types.
                    if (byteLength == 0)
                    {
                        return 1;
                    }
                    // Integer division: an odd Unicode byte count such as 21 truncates to 10
                    // characters.
                    return isUnicodeSystem ? byteLength / sizeof (char) : byteLength;
                case AbapType.PackedNumber:
                    // checked makes a byteLength above about half of int.MaxValue throw
                    // OverflowException instead of wrapping to a negative length.
                    return checked(2 * byteLength - 1);
                case AbapType.ByteSequence:
                    return byteLength;
                default:
                    {
                        int lengthValue;
                        if (ToLengthMap.TryGetValue(abapType, out lengthValue))
                        {
                            return lengthValue;
                        }
                        throw new ArgumentOutOfRangeException("abapType", abapType, "not supported");
                    }
            }
        }

        /// <summary>
        /// Converts the RFC type first. An unmapped type becomes None, and the call then throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static int FromByteLength(RFCTYPE rfcType, int byteLength, bool isUnicodeSystem)
        {
            return FromByteLength(FromRfcType(rfcType), byteLength, isUnicodeSystem);
        }

        /// <summary>
        /// Reverses FromByteLength for the fixed-width types; the variable-length types get the 8
        /// bytes listed in the maps, not their content size. For example, 15 packed digits give (15
        /// &gt;&gt; 1) + 1 = 8 bytes, and FromByteLength turns 8 back into 15. An even 16 digits
        /// gives 9 bytes, which maps back to 17, so only odd digit counts round-trip.
        /// </summary>
        public static int ToByteLength(AbapType abapType, int columnLength, bool isUnicodeSystem)
        {
            if (columnLength < 0)
            {
                throw new ArgumentOutOfRangeException("columnLength", "cannot be negative");
            }
            switch (abapType)
            {
                case AbapType.CharacterString:
                case AbapType.NumericCharacterString:
                    // On Unicode systems each character takes two bytes, so a 10-character column
                    // needs 20 bytes; checked throws instead of wrapping for huge lengths.
                    return isUnicodeSystem ? checked(2 * columnLength) : columnLength;
                case AbapType.PackedNumber:
                    return checked((columnLength >> 1) + 1);
                case AbapType.ByteSequence:
                    return columnLength;
                default:
                    {
                        int byteLength;
                        // The flag chooses the table. None, or any type missing from the chosen
                        // table, falls through to the throw below.
                        if ((isUnicodeSystem ? ToUnicodeByteLengthMap : ToNonUnicodeByteLengthMap).TryGetValue(abapType, out byteLength))
                        {
                            return byteLength;
                        }
                        throw new ArgumentOutOfRangeException("abapType", abapType, "not supported");
                    }
            }
        }

        /// <summary>
        /// Reverses ToStringLength by turning the width of a value's text form back into a column
        /// length. Packed numbers drop one position, or two when decimalCount is positive, so a
        /// 17-character string with 2 decimals gives 15 digits. Byte sequences halve, so 20
        /// characters give 10 bytes. Fixed types ignore stringLength and return their ToLengthMap
        /// value.
        /// </summary>
        public static int FromStringLength(AbapType abapType, int stringLength, int decimalCount)
        {
            if (stringLength < 0)
            {
                throw new ArgumentOutOfRangeException("stringLength", "cannot be negative");
            }
            switch (abapType)
            {
                case AbapType.CharacterString:
                case AbapType.NumericCharacterString:
                case AbapType.CharacterStringOfVariableLength:
                    return stringLength;
                case AbapType.PackedNumber:
                    // The positive case is tested before the negative one. A negative decimalCount
                    // therefore throws only for packed numbers, and every other type ignores
                    // decimalCount entirely.
                    if (decimalCount > 0)
                    {
                        return checked(stringLength - 2);
                    }
                    if (decimalCount < 0)
                    {
                        throw new ArgumentOutOfRangeException("decimalCount", "cannot be negative");
                    }
                    return checked(stringLength - 1);
                case AbapType.ByteSequence:
                case AbapType.ByteSequenceOfVariableLength:
                    // Integer division, so an odd string length such as 21 gives 10.
                    return stringLength / sizeof (char);
                default:
                    {
                        int lengthValue;
                        if (ToLengthMap.TryGetValue(abapType, out lengthValue))
                        {
                            return lengthValue;
                        }
                        // None lands here as well, since it has no ToLengthMap entry;
                        // ToStringLength, by contrast, accepts None.
                        throw new ArgumentOutOfRangeException("abapType", abapType, "not supported");
                    }
            }
        }

        /// <summary>
        /// Width of a column's text form. Packed numbers add one position, or two with decimals, so
        /// 15 digits with 2 decimals give 17, which FromStringLength maps back to 15. Byte
        /// sequences double, so 10 bytes give 20 characters. None is passed through like a
        /// character type and returns columnLength unchanged.
        /// </summary>
        public static int ToStringLength(AbapType abapType, int columnLength, int decimalCount)
        {
            if (columnLength < 0)
            {
                throw new ArgumentOutOfRangeException("columnLength", "cannot be negative");
            }
            switch (abapType)
            {
                case AbapType.None:
                case AbapType.CharacterString:
                case AbapType.NumericCharacterString:
                case AbapType.CharacterStringOfVariableLength:
                    return columnLength;
                case AbapType.PackedNumber:
                    if (decimalCount > 0)
                    {
                        return checked(columnLength + 2);
                    }
                    if (decimalCount < 0)
                    {
                        throw new ArgumentOutOfRangeException("decimalCount", "cannot be negative");
                    }
                    return checked(columnLength + 1);
                case AbapType.ByteSequence:
                case AbapType.ByteSequenceOfVariableLength:
                    // checked turns an overflowing product into OverflowException; the packed
                    // additions above are checked the same way.
                    return checked(columnLength * sizeof (char));
                default:
                    {
                        int stringLength;
                        if (ToStringLengthMap.TryGetValue(abapType, out stringLength))
                        {
                            return stringLength;
                        }
                        throw new ArgumentOutOfRangeException("abapType", abapType, "not supported");
                    }
            }
        }

        /// <summary>
        /// DDIC lengths equal column lengths for the character, numeric, packed and byte types.
        /// Fixed types ignore ddicLength and return their ToLengthMap value, so a FourByteInteger
        /// gives 4 whatever the dictionary reports.
        /// </summary>
        public static int FromDdicLength(AbapType abapType, int ddicLength)
        {
            if (ddicLength < 0)
            {
                throw new ArgumentOutOfRangeException("ddicLength", "cannot be negative");
            }
            switch (abapType)
            {
                case AbapType.CharacterString:
                case AbapType.NumericCharacterString:
                case AbapType.PackedNumber:
                case AbapType.CharacterStringOfVariableLength:
                case AbapType.ByteSequence:
                case AbapType.ByteSequenceOfVariableLength:
                    return ddicLength;
                default:
                    {
                        int lengthValue;
                        if (ToLengthMap.TryGetValue(abapType, out lengthValue))
                        {
                            return lengthValue;
                        }
                        throw new ArgumentOutOfRangeException("abapType", abapType, "not supported");
                    }
            }
        }

        /// <summary>
        /// Not the inverse of FromDdicLength for fixed types, because it reads ToDdicLengthMap. A
        /// FourByteInteger column with Length 4 reports a DDIC length of 10, while FromDdicLength
        /// maps any DDIC length back to 4.
        /// </summary>
        public static int ToDdicLength(AbapType abapType, int columnLength)
        {
            if (columnLength < 0)
            {
                throw new ArgumentOutOfRangeException("columnLength", "cannot be negative");
            }
            switch (abapType)
            {
                case AbapType.CharacterString:
                case AbapType.NumericCharacterString:
                case AbapType.PackedNumber:
                case AbapType.CharacterStringOfVariableLength:
                case AbapType.ByteSequence:
                case AbapType.ByteSequenceOfVariableLength:
                    return columnLength;
                default:
                    {
                        int ddicLength;
                        if (ToDdicLengthMap.TryGetValue(abapType, out ddicLength))
                        {
                            return ddicLength;
                        }
                        throw new ArgumentOutOfRangeException("abapType", abapType, "not supported");
                    }
            }
        }

        /// <summary>
        /// Packed numbers always return 0 here, whatever columnLength is, and the decimalCount
        /// parameter is never read. Byte sequences double as in ToStringLength. Fixed types read
        /// ToFormattedLengthMap, so a Date is 10 wide. None and other unlisted types throw.
        /// </summary>
        public static int ToFormattedLength(AbapType abapType, int columnLength, int decimalCount)
        {
            if (columnLength < 0)
            {
                throw new ArgumentOutOfRangeException("columnLength", "cannot be negative");
            }
            switch (abapType)
            {
                case AbapType.CharacterString:
                case AbapType.NumericCharacterString:
                case AbapType.CharacterStringOfVariableLength:
                    return columnLength;
                case AbapType.PackedNumber:
                    return 0;
                case AbapType.ByteSequence:
                case AbapType.ByteSequenceOfVariableLength:
                    return checked(columnLength * sizeof (char));
                default:
                    {
                        int formattedLength;
                        if (ToFormattedLengthMap.TryGetValue(abapType, out formattedLength))
                        {
                            return formattedLength;
                        }
                        throw new ArgumentOutOfRangeException("abapType", abapType, "not supported");
                    }
            }
        }

        public string Name
        {
            get { return name; }
            // Every assignment passes through ToUpperTrimNull, so reads return the normalised form
            // rather than the raw input.
            set { name = value.ToUpperTrimNull(); }
        }

        public string Description
        {
            get { return description; }
            // Empty strings become null, so Equals treats "" and null descriptions alike, and
            // WriteJsonFields sends null for both.
            set { description = string.IsNullOrEmpty(value) ? null : value; }
        }

        public AbapType AbapType
        {
            get { return abapType.GetValueOrDefault(); }
            // None clears the field. A fixed-length type also drops any stored length, so Length
            // then reports the ToLengthMap value. Switching to a variable type keeps the old
            // length, and decimalCount is not touched here.
            set
            {
                if (AbapType.None == value)
                {
                    abapType = null;
                    return;
                }
                if (ToLengthMap.ContainsKey(value))
                {
                    length = null;
                }
                abapType = value;
            }
        }

        public int Length
        {
            // Returns the stored length if there is one, else the ToLengthMap value for fixed
            // types, else 0. An untyped or variable-length column without a stored length
            // therefore reports 0.
            get
            {
                if (length.HasValue)
                {
                    return length.Value;
                }
                int lengthValue;
                return ToLengthMap.TryGetValue(AbapType, out lengthValue) ? lengthValue : 0;
            }
            // For fixed types the value is ignored and any stored length is dropped. Byte
            // sequences accept 0, which stores null; every other type, None included, needs a
            // positive value. Because of the type check, a Length assigned before AbapType is
            // validated against the previous type.
            set
            {
                if (ToLengthMap.ContainsKey(AbapType))
                {
                    length = null;
                    return;
                }
                switch (AbapType)
                {
                    case AbapType.ByteSequence:
                    case AbapType.ByteSequenceOfVariableLength:
                        if (0 > value)
                        {
                            throw new ArgumentException("Parameter cannot be negative", "value");
                        }
                        if (0 == value)
                        {
                            length = null;
                            return;
                        }
                        break;
                    default:
                        if (0 >= value)
                        {
                            throw new ArgumentException("Parameter cannot be zero or negative", "value");
                        }
                        break;
                }
                length = value;
            }
        }

        public LengthUnit LengthUnit
        {
            get { return ToLengthUnitMap[AbapType]; }
        }

        /// <summary>
        /// Combines the current AbapType and Length. For an untyped column ToByteLength throws,
        /// because None has no byte length.
        /// </summary>
        public int GetByteLength(bool isUnicodeSystem)
        {
            return ToByteLength(AbapType, Length, isUnicodeSystem);
        }

        /// <summary>
        /// Throws for types missing from ToDdicLengthMap, such as TimeStamp.
        /// </summary>
        public int DdicLength
        {
            get { return ToDdicLength(AbapType, Length); }
        }

        /// <summary>
        /// Unlike DdicLength, this works for an untyped column and returns Length unchanged.
        /// </summary>
        public int StringLength
        {
            get { return ToStringLength(AbapType, Length, DecimalCount); }
        }

        public int DecimalCount
        {
            get { return decimalCount.GetValueOrDefault(); }
            // Zero always clears the field. A non-zero value is kept only if the column is already
            // PackedNumber and is dropped for any other type, so AbapType must be assigned first.
            // Negative values throw only for packed columns.
            internal set
            {
                if (0 == value)
                {
                    decimalCount = null;
                }
                else if (AbapType.PackedNumber == AbapType)
                {
                    if (0 > value)
                    {
                        throw new ArgumentException("Parameter cannot be negative", "value");
                    }
                    decimalCount = value;
                }
                else
                {
                    decimalCount = null;
                }
            }
        }

        public bool IsPrimaryKey
        {
            get { return isPrimaryKey.HasValue; }
            // Stores true or null, so false and never-set cannot be told apart. The setter is
            // protected, so only this class and its subclasses can set the value.
            protected set { isPrimaryKey = value ? (bool?)true : null; }
        }

        public virtual bool IsSelected
        {
            get { return isSelected.GetValueOrDefault(); }
            // The base setter stores true or null. The property is virtual, so a subclass may
            // change how selection is reported.
            set { isSelected = value ? (bool?)true : null; }
        }

        public AbapColumn()
        {
        }

        /// <summary>
        /// Copies the raw fields directly. Description goes through its setter, but name does not.
        /// The constructor is protected so that subclasses can chain to it.
        /// </summary>
        protected AbapColumn(AbapColumn copyFrom)
        {
            if (copyFrom == null)
            {
                throw new ArgumentNullException("copyFrom");
            }
            name = copyFrom.name;
            Description = copyFrom.Description;
            abapType = copyFrom.abapType;
            length = copyFrom.length;
            decimalCount = copyFrom.decimalCount;
            isPrimaryKey = copyFrom.isPrimaryKey;
            isSelected = copyFrom.isSelected;
        }

        /// <summary>
        /// Base of the private and public constructor chain; a null or empty name throws. Name,
        /// Description and AbapType are assigned here, and the callers then add Length and
        /// DecimalCount, which is the order those setters need.
        /// </summary>
        private AbapColumn(string name, string description, AbapType abapType)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullOrEmptyException("name");
            }
            Name = name;
            Description = description;
            AbapType = abapType;
        }

        private AbapColumn(string name, string description, AbapType abapType, int length)
            : this(name, description, abapType)
        {
            // Validated against the type just set: fixed types discard the value, and character
            // types reject 0.
            Length = length;
        }

        public AbapColumn(string name, string description, AbapType abapType, int length, int decimalCount)
            : this(name, description, abapType, length)
        {
            // Kept only when the type is PackedNumber; any other type stores null.
            DecimalCount = decimalCount;
        }

        public AbapColumn(string name, string description, AbapType abapType, int length, int decimalCount, bool isPrimaryKey)
            : this(name, description, abapType, length, decimalCount)
        {
            // false leaves isPrimaryKey null.
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Types with a fixed length take no length argument and use the three-argument
        /// constructor. Types that need a length or decimals pass them on, and the setters validate
        /// them there.
        /// </summary>
        public static AbapColumn NewByteSequence(string name, string description, int length)
        {
            return new AbapColumn(name, description, AbapType.ByteSequence, length);
        }

        public static AbapColumn NewByteSequenceOfVariableLength(string name, string description)
        {
            // With no length given, Length reports 0 for this column, and GetByteLength still
            // gives 8 from the byte-length maps.
            return new AbapColumn(name, description, AbapType.ByteSequenceOfVariableLength);
        }

        public static AbapColumn NewCharacterString(string name, string description, int length)
        {
            return new AbapColumn(name, description, AbapType.CharacterString, length);
        }

        public static AbapColumn NewCharacterStringOfVariableLength(string name, string description)
        {
            return new AbapColumn(name, description, AbapType.CharacterStringOfVariableLength);
        }

        public static AbapColumn NewDate(string name, string description)
        {
            // Length 8 and LengthUnit Character come from the maps, not from a stored value.
            return new AbapColumn(name, description, AbapType.Date);
        }

        public static AbapColumn NewFloatingPoint(string name, string description)
        {
            return new AbapColumn(name, description, AbapType.FloatingPoint);
        }

        public static AbapColumn NewFourByteInteger(string name, string description)
        {
            return new AbapColumn(name, description, AbapType.FourByteInteger);
        }

        public static AbapColumn NewNumericCharacterString(string name, string description, int length)
        {
            return new AbapColumn(name, description, AbapType.NumericCharacterString, length);
        }

        public static AbapColumn NewOneByteInteger(string name, string description)
        {
            return new AbapColumn(name, description, AbapType.OneByteInteger);
        }

        public static AbapColumn NewPackedNumber(string name, string description, int length, int decimalCount)
        {
            // A zero decimalCount is stored as null, and a negative one throws from the
            // DecimalCount setter.
            return new AbapColumn(name, description, AbapType.PackedNumber, length, decimalCount);
        }

        public static AbapColumn NewTime(string name, string description)
        {
            return new AbapColumn(name, description, AbapType.Time);
        }

        public static AbapColumn NewTwoByteInteger(string name, string description)
        {
            return new AbapColumn(name, description, AbapType.TwoByteInteger);
        }

        public virtual object ObjectCopyDeep()
        {
            // Builds a plain AbapColumn, so a subclass that does not override this method gets a
            // base-class copy.
            return new AbapColumn(this);
        }

        /// <summary>
        /// Overlays another column onto this one. The name is filled only when this column has
        /// none; every other field is overwritten with the other column's raw value, nulls
        /// included, without setter checks. A null argument does nothing.
        /// </summary>
        public void Merge(AbapColumn abapColumn)
        {
            if (abapColumn == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(name))
            {
                name = abapColumn.name;
            }
            description = abapColumn.description;
            abapType = abapColumn.abapType;
            length = abapColumn.length;
            decimalCount = abapColumn.decimalCount;
            isPrimaryKey = abapColumn.isPrimaryKey;
            var thisIsSelected = isSelected;
            var thatIsSelected = abapColumn.isSelected;
            // Selection is sticky. With only true or null possible, the result is true when either
            // side is selected and null only when both are unset, so merging never clears a
            // selection.
            isSelected = thisIsSelected.GetValueOrDefault() || (!thatIsSelected.GetValueOrDefault() && !thisIsSelected.HasValue) ? thisIsSelected : thatIsSelected;
        }

        /// <summary>
        /// Hashes the raw nullable fields with the multiply-by-397 and xor pattern. The fields are
        /// mutable, so a column stored as a dictionary key or in a set must not change while it is
        /// stored there.
        /// </summary>
        public override int GetHashCode()
        {
            // ReSharper disable NonReadonlyFieldInGetHashCode
            return ((((((((((name != null ? name.GetHashCode() : 0) * 397) ^
                        (description != null ? description.GetHashCode() : 0)) * 397) ^
                      abapType.GetHashCode()) * 397) ^
                    length.GetHashCode()) * 397) ^
                  decimalCount.GetHashCode()) * 397 ^
                 isPrimaryKey.GetHashCode()) * 397 ^
                isSelected.GetHashCode();
            // ReSharper restore NonReadonlyFieldInGetHashCode
        }

        /// <summary>
        /// Compares through the properties, so a null and an empty description match, and a stored
        /// length equals a derived one of the same value. LengthUnit follows from AbapType and
        /// throws for types missing from ToLengthUnitMap.
        /// </summary>
        public override bool Equals(object obj)
        {
            var abapColumn = obj as AbapColumn;
            return
                abapColumn != null &&
                string.Equals(abapColumn.Name, Name) &&
                string.Equals(abapColumn.Description, Description) &&
                (abapColumn.AbapType == AbapType) &&
                (abapColumn.Length == Length) &&
                (abapColumn.LengthUnit == LengthUnit) &&
                (abapColumn.DecimalCount == DecimalCount) &&
                (abapColumn.IsPrimaryKey == IsPrimaryKey) &&
                (abapColumn.IsSelected == IsSelected);
        }

        /// <summary>
        /// Assigns through the setters as members arrive, so normalisation and validation apply,
        /// and order matters: a length or decimalCount read before abapType is checked against the
        /// previous type. WriteJsonFields writes abapType first for this reason. Unknown members go
        /// to the base class.
        /// </summary>
        protected override void ReadJsonProperty(JsonReader reader, string member)
        {
            switch (member)
            {
                case "name":
                    Name = reader.ReadString();
                    break;
                case "description":
                    Description = reader.ReadString();
                    break;
                case "abapType":
                    AbapType = reader.ReadEnum<AbapType>();
                    break;
                case "length":
                    Length = reader.ReadInt32();
                    break;
                case "decimalCount":
                    DecimalCount = reader.ReadInt32();
                    break;
                case "isPrimaryKey":
                    IsPrimaryKey = reader.ReadBoolean();
                    break;
                case "isSelected":
                    IsSelected = reader.ReadBoolean();
                    break;
                default:
                    base.ReadJsonProperty(reader, member);
                    break;
            }
        }

        protected override void WriteJsonFields(JsonWriter writer)
        {
            // Writes the raw backing fields after the base fields, so defaults go out as null and
            // fixed lengths are not written. abapType comes before length and decimalCount, which
            // ReadJsonProperty needs.
            base.WriteJsonFields(writer);
            writer.Write("name", name);
            writer.Write("description", description);
            // The cast boxes the nullable enum, so an unset type is written as null.
            writer.Write("abapType", (Enum)abapType);
            writer.Write("length", length);
            writer.Write("decimalCount", decimalCount);
            writer.Write("isPrimaryKey", isPrimaryKey);
            writer.Write("isSelected", isSelected);
        }
    }
}
