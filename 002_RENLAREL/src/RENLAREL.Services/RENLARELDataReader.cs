/*
 * Wraps an IDataReader so that a set of custom columns appears in front of the reader's own
 * columns. Ordinals below the custom-column count resolve to those columns, and higher ordinals
 * are shifted down by that count and passed to the inner reader. At construction, any custom
 * column whose name the inner reader already has is dropped. String values from columns named in
 * the collation map are NFC-normalized on the way out. The asynchronous members and HasRows work
 * only when the inner reader is a DbDataReader.
 */
using RENLAREL.Models.Integration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RENLAREL.Services
{
    public class RENLARELDataReader : IDataReaderAsync
    {
        private readonly IDataReader _reader;
        /// <summary>
        /// Only the keys are consulted. A string value from a column whose name is a key is
        /// normalized.
        /// </summary>
        private readonly Dictionary<string, string> _columnCollations;
        /// <summary>
        /// These columns occupy ordinals 0 to Count-1, ahead of every column of the inner reader.
        /// </summary>
        private readonly CustomColumns _customColumns;
        private bool _disposed;

        public RENLARELDataReader(IDataReader reader, Dictionary<string, string> columnCollations = null, CustomColumns customColumns = null)
        {
            _reader = reader ?? throw new ArgumentNullException(nameof(reader));
            _columnCollations = columnCollations ?? new Dictionary<string, string>();
            _customColumns = customColumns ?? new CustomColumns();
            // This must run before any ordinal is mapped, because removing a duplicate changes
            // Count and so shifts every inner-reader ordinal.
            RemoveDuplicatedColumns();

        }

        /// <summary>
        /// Passes false so the finalizer leaves the managed inner reader alone.
        /// </summary>
        ~RENLARELDataReader()
        {
            Dispose(disposing: false);
        }

        /// <summary>
        /// The async path needs a DbDataReader. Other IDataReader implementations throw here
        /// instead of falling back to Read.
        /// </summary>
        public async Task<bool> ReadAsync(CancellationToken cancellationToken = default)
        {
            if (_reader is DbDataReader dbDataReader)
            {
                return await dbDataReader.ReadAsync(cancellationToken);
            }
            else
            {
                throw new NotSupportedException("Underlying reader does not support asynchronous operations.");
            }
        }

        public async Task<bool> NextResultAsync(CancellationToken cancellationToken = default)
        {
            if (_reader is DbDataReader dbDataReader)
            {
                return await dbDataReader.NextResultAsync(cancellationToken);
            }
            else
            {
                throw new NotSupportedException("Underlying reader does not support asynchronous operations.");
            }
        }

        public bool HasRows()
        {
            if (_reader is DbDataReader dbDataReader)
            {
                return dbDataReader.HasRows;
            }
            else
            {
                throw new NotSupportedException("Underlying reader does not support HasRows.");
            }
        }

        public object GetValue(int i)
        {
            // Example with two custom columns: i=1 returns the second custom column's stored
            // value, and i=3 returns inner column 1. A key that fails TryGetValue yields
            // DBNull.Value.
            var returnValue = i < _customColumns.Count
                ? (_customColumns.TryGetValue(_customColumns.GetKey(i), out var valueType) ? valueType.Item2 : DBNull.Value)
                : _reader.GetValue(i - _customColumns.Count);

            if (returnValue is string valueStr)
            {
                // The lookup is by name, so a custom column's string value is normalized too when
                // its name is in the map.
                string columnName = GetName(i);
                if (_columnCollations.ContainsKey(columnName))
                {
                    return ConvertToCommonCollation(valueStr);
                }
            }
            return returnValue;
        }

        private static string ConvertToCommonCollation(string input)
        {
            // Null and empty strings are returned unchanged.
            if (string.IsNullOrEmpty(input))
                return input;

            // Normalize the string to NFC to ensure that combining characters are handled consistently
            return input.Normalize(NormalizationForm.FormC);
        }

        public object this[int i] => GetValue(i);

        /// <summary>
        /// Because this goes through GetOrdinal, a custom column name takes precedence over the
        /// inner reader.
        /// </summary>
        public object this[string name] => GetValue(GetOrdinal(name));

        /// <summary>
        /// The typed getters unbox the GetValue result. A DBNull or a value of another type makes
        /// the cast throw InvalidCastException.
        /// </summary>
        public bool GetBoolean(int i) => (bool)GetValue(i);

        public byte GetByte(int i) => (byte)GetValue(i);

        public char GetChar(int i) => (char)GetValue(i);

        public IDataReader GetData(int i) => _reader.GetData(i);

        public DateTime GetDateTime(int i) => (DateTime)GetValue(i);

        public decimal GetDecimal(int i) => (decimal)GetValue(i);

        public double GetDouble(int i) => (double)GetValue(i);

        public float GetFloat(int i) => (float)GetValue(i);

        public Guid GetGuid(int i) => (Guid)GetValue(i);

        public short GetInt16(int i) => (short)GetValue(i);

        public int GetInt32(int i) => (int)GetValue(i);

        public long GetInt64(int i) => (long)GetValue(i);

        public string GetString(int i) => (string)GetValue(i);

        /// <summary>
        /// DBNull.Value is a singleton, so a reference comparison is enough.
        /// </summary>
        public bool IsDBNull(int i) => GetValue(i) == DBNull.Value;

        public bool Read() => _reader.Read();

        public int FieldCount => _reader.FieldCount + _customColumns.Count;

        public string GetName(int i)
        {
            return i < _customColumns.Count
                ? _customColumns.GetKey(i)
                : _reader.GetName(i - _customColumns.Count);
        }

        /// <summary>
        /// This returns the CLR type name, such as Int32, rather than a provider type name.
        /// </summary>
        public string GetDataTypeName(int i) => GetFieldType(i).Name;

        public Type GetFieldType(int i)
        {
            return i < _customColumns.Count
                ? _customColumns[_customColumns.GetKey(i)].Item1
                : _reader.GetFieldType(i - _customColumns.Count);
        }


        public int GetOrdinal(string name)
        {
            // Example with custom keys A and B: "B" maps to 1, and an inner column at inner
            // ordinal 0 maps to 2.
            return _customColumns.ContainsKey(name) ? _customColumns.Keys.ToList().FindIndex(x => x == name) : _reader.GetOrdinal(name) + _customColumns.Count;
        }

        public bool NextResult() => _reader.NextResult();

        public int Depth => _reader.Depth;

        public bool IsClosed => _reader.IsClosed;

        public int RecordsAffected => _reader.RecordsAffected;

        public void Dispose()
        {
            Dispose(disposing: true);
            // Finalization is suppressed because the inner reader has already been released.
            GC.SuppressFinalize(this);
        }

        public void Close() => _reader.Close();

        public int GetValues(object[] values)
        {

            // ArgumentNullException is thrown for a null array.
            ArgumentNullException.ThrowIfNull(values, nameof(values));

            for (int i = 0; i < values.Length; i++)
            {
                // The array length decides how many slots are filled. Unlike GetValue, string
                // values are not normalized here.
                values[i] = i < _customColumns.Count ? _customColumns[_customColumns.GetKey(i)].Item2 : _reader.GetValue(i - _customColumns.Count);
            }


            return values.Length;
        }
        /// <summary>
        /// Only the ordinal shift is applied, so i must refer to an inner column.
        /// </summary>
        public long GetBytes(int i, long fieldOffset, byte[]? buffer, int bufferoffset, int length) => _reader.GetBytes(i - _customColumns.Count, fieldOffset, buffer, bufferoffset, length);
        public long GetChars(int i, long fieldoffset, char[]? buffer, int bufferoffset, int length) => _reader.GetChars(i - _customColumns.Count, fieldoffset, buffer, bufferoffset, length);
        public DataTable GetSchemaTable()
        {
            var table = _reader.GetSchemaTable();
            if (_customColumns.Count > 0)
            {
                // The copy keeps the inner reader's schema table unmodified.
                table = table.Copy();
                bool hasOrdinal = table.Columns.Contains(SchemaTableColumn.ColumnOrdinal);
                if (hasOrdinal)
                {
                    // Schema columns can be read-only, so the flag is cleared before the existing
                    // ordinals are shifted up by Count.
                    table.Columns[SchemaTableColumn.ColumnOrdinal].ReadOnly = false;
                    foreach (DataRow existingRow in table.Rows)
                        existingRow[SchemaTableColumn.ColumnOrdinal] = Convert.ToInt32(existingRow[SchemaTableColumn.ColumnOrdinal]) + _customColumns.Count;
                }

                int ordinal = 0;
                // Custom rows are inserted at the front in enumeration order, with ordinals 0, 1
                // and so on. Only the name, ordinal and type fields are set, and only when the
                // table has those columns.
                foreach (var customColumn in _customColumns)
                {
                    var row = table.NewRow();
                    if (table.Columns.Contains(SchemaTableColumn.ColumnName)) row[SchemaTableColumn.ColumnName] = customColumn.Key;
                    if (hasOrdinal) row[SchemaTableColumn.ColumnOrdinal] = ordinal;
                    if (table.Columns.Contains(SchemaTableColumn.DataType)) row[SchemaTableColumn.DataType] = customColumn.Value.Item1;
                    table.Rows.InsertAt(row, ordinal++);
                }
            }
            return table;
        }

        #region Protected Methods
        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls harmless.
            if (_disposed) return;

            if (disposing) _reader?.Dispose();

            _disposed = true;
        }
        #endregion

        private void RemoveDuplicatedColumns()
        {
            // The keys are copied to an array first, because removing entries while enumerating
            // Keys directly would fail.
            var keysToRemove = _customColumns.Keys.ToArray();
            foreach (var key in keysToRemove)
            {
                try
                {
                    // A name the inner reader does not know makes GetOrdinal throw
                    // IndexOutOfRangeException, which is swallowed so that the custom column is
                    // kept. A reader with no fields skips the lookup.
                    if (_reader.FieldCount > 0 && _reader.GetOrdinal(key) >= 0)
                    {
                        _customColumns.Remove(key);
                    }
                }
                catch (IndexOutOfRangeException) { }
            }
        }
    }
}
