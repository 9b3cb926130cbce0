/*
 * Describes one output column: its technical name, description, result type, length, decimal count
 * and flags. The New overloads map an AbapType to a ResultType and adjust length and decimal count
 * for each type; the other factories build columns of fixed types. Name is computed on every read
 * through the held ColumnNameConverter. WriteJson emits the column metadata, while ReadJson reads
 * nothing.
 */
using System;
using Wellano.Common;
using Wellano.Json;

namespace Wellano.Extractors.Common
{
    internal class ResultColumn : IJsonSerializable
    {
        /// <summary>
        /// Kept exactly as given; Name holds the converted form.
        /// </summary>
        protected readonly string technicalName;
        protected readonly string namePrefix;
        protected readonly string functionName;

        /// <summary>
        /// Not cached, so it reflects the converter's current style and whatever TechnicalName a
        /// subclass returns.
        /// </summary>
        public virtual string Name => ColumnNameConverter.Convert(TechnicalName, Description, namePrefix, functionName);

        public virtual string TechnicalName => technicalName;

        public string Description { get; }

        /// <summary>
        /// Settable after construction, unlike Length and DecimalsCount.
        /// </summary>
        public ResultType ResultType { get; set; }

        public int Length { get; }

        public int DecimalsCount { get; }

        public bool IsPrimaryKey { get; set; }

        public bool IsEncrypted { get; set; }

        public string ReferenceField { get; set; }

        public string ReferenceTable { get; set; }

        /// <summary>
        /// A shared reference; the copy constructor reuses it instead of creating a new converter.
        /// </summary>
        public ColumnNameConverter ColumnNameConverter { get; set; }

        protected ResultColumn(ColumnNameConverter columnNameConverter, string name, string description, string namePrefix, string functionName, ResultType resultType, int length, int decimalCount, bool isPrimaryKey, bool isEncrypted)
        {
            // Required here, while the copy constructor takes the source's converter reference as
            // it is.
            ColumnNameConverter = columnNameConverter ?? throw new ArgumentNullException(nameof(columnNameConverter));
            technicalName = name;
            Description = description;
            this.namePrefix = namePrefix;
            this.functionName = functionName;
            ResultType = resultType;
            Length = length;
            DecimalsCount = decimalCount;
            IsPrimaryKey = isPrimaryKey;
            IsEncrypted = isEncrypted;
        }

        /// <summary>
        /// Also copies ReferenceField and ReferenceTable, which the protected constructor leaves
        /// null.
        /// </summary>
        public ResultColumn(ResultColumn resultColumn)
        {
            Description = resultColumn.Description;
            Length = resultColumn.Length;
            functionName = resultColumn.functionName;
            namePrefix = resultColumn.namePrefix;
            technicalName = resultColumn.technicalName;
            DecimalsCount = resultColumn.DecimalsCount;
            IsEncrypted = resultColumn.IsEncrypted;
            ReferenceField = resultColumn.ReferenceField;
            ReferenceTable = resultColumn.ReferenceTable;
            ResultType = resultColumn.ResultType;
            ColumnNameConverter = resultColumn.ColumnNameConverter;
            IsPrimaryKey = resultColumn.IsPrimaryKey;
        }

        /// <summary>
        /// Adjusts values per type. Fixed-size integers, floats and timestamps get length 0, dates
        /// get length 8, and every type except PackedNumber drops its decimal count. No function
        /// name is passed.
        /// </summary>
        public static ResultColumn New(ColumnNameConverter columnNameConverter, string name, string description, string namePrefix, AbapType abapType, int length, int decimalCount, bool isPrimaryKey, bool isEncrypted = false)
        {
            ResultType resultType;

            switch (abapType)
            {
                case AbapType.CharacterString:
                    resultType = ResultType.StringLengthMax;
                    decimalCount = 0;
                    break;
                case AbapType.NumericCharacterString:
                    resultType = ResultType.NumericString;
                    decimalCount = 0;
                    break;
                case AbapType.Date:
                    resultType = ResultType.Date;
                    // A date is always given length 8, whatever length was passed in.
                    length = 8;
                    decimalCount = 0;
                    break;
                case AbapType.Time:
                    resultType = ResultType.Time;
                    decimalCount = 0;
                    break;
                case AbapType.PackedNumber:
                    resultType = ResultType.Decimal;
                    break;
                case AbapType.FourByteInteger:
                    resultType = ResultType.Int;
                    length = 0;
                    decimalCount = 0;
                    break;
                case AbapType.TwoByteInteger:
                    resultType = ResultType.Short;
                    length = 0;
                    decimalCount = 0;
                    break;
                case AbapType.OneByteInteger:
                    resultType = ResultType.Byte;
                    length = 0;
                    decimalCount = 0;
                    break;
                case AbapType.FloatingPoint:
                    resultType = ResultType.Double;
                    length = 0;
                    decimalCount = 0;
                    break;
                case AbapType.ByteSequence:
                    resultType = ResultType.ByteArrayLengthExact;
                    decimalCount = 0;
                    break;
                case AbapType.CharacterStringOfVariableLength:
                    decimalCount = 0;
                    // Length 0 means there is no known maximum: length 0 gives
                    // StringLengthUnknown, while length 255 gives StringLengthMax.
                    resultType = length == 0 ? ResultType.StringLengthUnknown : ResultType.StringLengthMax;
                    break;
                case AbapType.ByteSequenceOfVariableLength:
                    decimalCount = 0;
                    // Same rule as for strings: length 0 gives ByteArrayLengthUnknown, any other
                    // length gives ByteArrayLengthExact.
                    resultType = length == 0 ? ResultType.ByteArrayLengthUnknown : ResultType.ByteArrayLengthExact;
                    break;
                case AbapType.EightByteInteger:
                    resultType = ResultType.Long;
                    length = 0;
                    decimalCount = 0;
                    break;
                case AbapType.TimeStamp:
                    resultType = ResultType.TimeStamp;
                    length = 0;
                    decimalCount = 0;
                    break;
                // Both decimal floating point types are exposed as raw bytes and keep their given
                // length.
                case AbapType.DecimalFloatingPoint16:
                case AbapType.DecimalFloatingPoint34:
                    resultType = ResultType.ByteArrayLengthExact;
                    decimalCount = 0;
                    break;
                default:
                    // Any AbapType not listed above throws ArgumentException.
                    throw new ArgumentException($"{abapType} not supported", nameof(abapType));
            }

            return new ResultColumn(columnNameConverter, name, description, namePrefix, null, resultType, length, decimalCount, isPrimaryKey, isEncrypted);
        }

        /// <summary>
        /// The column is not a primary key and not encrypted.
        /// </summary>
        public static ResultColumn New(ColumnNameConverter columnNameConverter, string name, string description, string namePrefix, AbapType abapType, int length, int decimalCount)
            => New(columnNameConverter, name, description, namePrefix, abapType, length, decimalCount, false, false);
        
        /// <summary>
        /// Takes the description, type, length, decimals and primary key flag from the AbapColumn,
        /// but the caller chooses the technical name. Encryption stays false.
        /// </summary>
        public static ResultColumn New(ColumnNameConverter columnNameConverter, AbapColumn abapColumn, string namePrefix, string technicalName)
            => New(columnNameConverter, technicalName, abapColumn.Description, namePrefix, abapColumn.AbapType, abapColumn.Length, abapColumn.DecimalCount, abapColumn.IsPrimaryKey);

        /// <summary>
        /// Uses the AbapColumn's own name as the technical name.
        /// </summary>
        public static ResultColumn New(ColumnNameConverter columnNameConverter, AbapColumn abapColumn, string namePrefix) => New(columnNameConverter, abapColumn, namePrefix, abapColumn.Name);

        public static ResultColumn NewStringLengthMax(ColumnNameConverter columnNameConverter, string name, string description, string namePrefix, int length, bool isPrimaryKey)
            => new ResultColumn(columnNameConverter, name, description, namePrefix, null, ResultType.StringLengthMax, length, 0, isPrimaryKey, false);

        public static ResultColumn NewInt(ColumnNameConverter columnNameConverter, string name, string description, string namePrefix, bool isPrimaryKey)
            => new ResultColumn(columnNameConverter, name, description, namePrefix, null, ResultType.Int, 0, 0, isPrimaryKey, false);
        
        public static ResultColumn NewInt(ColumnNameConverter columnNameConverter, string name, string description, string namePrefix, string functionName)
            => new ResultColumn(columnNameConverter, name, description, namePrefix, functionName, ResultType.Int, 0, 0, false, false);

        public static ResultColumn NewInt(ColumnNameConverter columnNameConverter, string name, string description, string namePrefix)
            => new ResultColumn(columnNameConverter, name, description, namePrefix, null, ResultType.Int, 0, 0, false, false);

        public static ResultColumn NewDate(ColumnNameConverter columnNameConverter, string name, string description, string namePrefix)
            => new ResultColumn(columnNameConverter, name, description, namePrefix, null, ResultType.Date, 8, 0, false, false);

        public static ResultColumn NewDouble(ColumnNameConverter columnNameConverter, string name, string description, string namePrefix, string functionName)
            => new ResultColumn(columnNameConverter, name, description, namePrefix, functionName, ResultType.Double, 0, 0, false, false);

        /// <summary>
        /// Widens the length by 4 and fixes 4 decimals. The checked addition throws
        /// OverflowException when length is within 4 of int.MaxValue. The empty function name is
        /// treated like null by ColumnNameConverter.
        /// </summary>
        public static ResultColumn NewCurrencyAdjustedDecimals(ColumnNameConverter columnNameConverter, string name, string description, string namePrefix, int length, bool isPrimaryKey)
        {
            return new ResultColumn(columnNameConverter, name, description, namePrefix, string.Empty, ResultType.Decimal, checked(length + 4), 4, isPrimaryKey, false);
        }

        /// <summary>
        /// Maps only the type and leaves length and decimals alone. Unlike New, variable-length
        /// strings always give StringLengthUnknown and variable-length byte sequences always give
        /// ByteArrayLengthUnknown, whatever their length.
        /// </summary>
        protected static ResultType AbapTypeToResultType(AbapType abapType)
        {
            ResultType resultType = ResultType.StringLengthUnknown;

            switch (abapType)
            {
                case AbapType.CharacterString:
                    resultType = ResultType.StringLengthMax;
                    break;
                case AbapType.NumericCharacterString:
                    resultType = ResultType.NumericString;
                    break;
                case AbapType.Date:
                    resultType = ResultType.Date;
                    break;
                case AbapType.Time:
                    resultType = ResultType.Time;
                    break;
                case AbapType.PackedNumber:
                    resultType = ResultType.Decimal;
                    break;
                case AbapType.FourByteInteger:
                    resultType = ResultType.Int;
                    break;
                case AbapType.TwoByteInteger:
                    resultType = ResultType.Short;
                    break;
                case AbapType.OneByteInteger:
                    resultType = ResultType.Byte;
                    break;
                case AbapType.FloatingPoint:
                    resultType = ResultType.Double;
                    break;
                case AbapType.ByteSequence:
                    resultType = ResultType.ByteArrayLengthExact;
                    break;
                case AbapType.EightByteInteger:
                    resultType = ResultType.Long;
                    break;
                case AbapType.TimeStamp:
                    resultType = ResultType.TimeStamp;
                    break;
                case AbapType.DecimalFloatingPoint16:
                case AbapType.DecimalFloatingPoint34:
                    resultType = ResultType.ByteArrayLengthExact;
                    break;
                // Keeps the initial StringLengthUnknown.
                case AbapType.CharacterStringOfVariableLength:
                    break;
                case AbapType.ByteSequenceOfVariableLength:
                    resultType = ResultType.ByteArrayLengthUnknown;
                    break;
                default:
                    throw new ArgumentException($"{abapType} not supported", nameof(abapType));
            }
            
            return resultType;
        }

        /// <summary>
        /// Always returns false and does not touch the reader.
        /// </summary>
        public bool ReadJson(JsonReader reader) => false;

        /// <summary>
        /// Writes the converted Name rather than TechnicalName, and leaves out the reference field,
        /// reference table and function name.
        /// </summary>
        public void WriteJson(JsonWriter writer)
        {
            writer.WriteObjectStart();
            writer.Write("name", Name);
            writer.Write("description", Description);
            writer.Write("length", Length);
            writer.Write("resultType", ResultType);
            writer.Write("decimalsCount", DecimalsCount);
            writer.Write("isPrimaryKey", IsPrimaryKey);
            writer.Write("isEncrypted", IsEncrypted);
            writer.WriteObjectEnd();
        }
    }
}
