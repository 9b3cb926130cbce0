/*
 * Exposes one package of RFC_READ_TABLE-style output as an IResultTable by slicing each raw row at
 * byte offsets and lengths taken from the FIELDS table. The public constructor computes those
 * offsets, lengths and ABAP types once. ShallowCopy shares them with new instances, and SetRfcRows
 * attaches a package's rows and clears the selection. Callers set SelectedRowIndex first;
 * GetValueRaw then decodes one column slice with the system encoding, and GetValue parses it into
 * a typed value.
 */
using System;
using System.Text;
using ERPConnect;
using Wellano.Common;
using Wellano.Extractors.Common;

namespace Wellano.Extractors.Table
{
    // https://community.sap.com/t5/application-development-discussions/using-functional-module-rfc-read-table/m-p/3130969#M1193392
    internal sealed class RfcReadTableResult
        : IResultTable
    {
        /// <summary>
        /// These values are in bytes, already multiplied for two-byte encodings.
        /// </summary>
        private readonly int[] columnOffsets;
        private readonly int[] columnLengths;
        private readonly AbapType[] abapTypes;
        private readonly Encoding encoding;

        /// <summary>
        /// The rows are referenced, not copied; they belong to the RFC table and change when it is
        /// refilled.
        /// </summary>
        private RFCStructureCollection rfcRows;

        public int ColumnsCount { get; }
        public int RowsCount { get; private set; }

        private int? selectedRowIndex;
        /// <summary>
        /// The setter rejects indexes outside 0 to RowsCount-1 and caches the row's first column as
        /// raw bytes. Setting null clears both the index and the cache.
        /// </summary>
        public int? SelectedRowIndex
        {
            get
            {
                return selectedRowIndex;
            }
            set
            {
                if (value.HasValue)
                {
                    int selected = value.Value;
                    if (0 > selected || RowsCount <= selected)
                    {
                        throw new ArgumentOutOfRangeException(nameof(value));
                    }
                    selectedRowIndex = selected;

                    selectedRow = (byte[])rfcRows[selected][0];
                }
                else
                {
                    selectedRowIndex = null;
                    selectedRow = null;
                }
            }
        }

        private byte[] selectedRow;

        /// <summary>
        /// The layout arrays and current rows are shared, but the selection is not copied, so a
        /// copy starts with no row selected.
        /// </summary>
        private RfcReadTableResult(RfcReadTableResult rrtr)
        {
            rfcRows = rrtr.rfcRows;
            RowsCount = rfcRows?.Count ?? 0;
            columnOffsets = rrtr.columnOffsets;
            columnLengths = rrtr.columnLengths;
            abapTypes = rrtr.abapTypes;
            encoding = rrtr.encoding;
            ColumnsCount = rrtr.ColumnsCount;
        }

        internal RfcReadTableResult(RFCTable fields, Encoding encoding)
        {
            if (null == fields)
            {
                throw new ArgumentNullException(nameof(fields));
            }
            this.encoding = encoding ?? throw new ArgumentNullException(nameof(encoding));

            var rfcFields = fields.Rows;
            int count = rfcFields.Count;
            if (0 >= count)
            {
                throw new ArgumentOutOfRangeException(nameof(fields), "fields table must contain at least one row");
            }

            columnLengths = new int[count];
            columnOffsets = new int[count];
            abapTypes = new AbapType[count];

            int codePage = encoding.CodePage;

            // all fields are BYTE fields, which means that 1 character (according to the RFC_READ_TABLE definition) is 2 octets wide on var-width-encoded systems (since byte arrays are passed raw)
            int multFactor = 1200 == codePage || 1201 == codePage ? 2 : 1;

            for (int i = 0; count > i; ++i)
            {
                var rfcField = rfcFields[i];

                // checked makes an overflowing offset or length throw OverflowException instead of
                // wrapping.
                columnOffsets[i] = checked((int)AbapString.ParseSignedInteger((string)rfcField["OFFSET"]) * multFactor);
                columnLengths[i] = checked((int)AbapString.ParseSignedInteger((string)rfcField["LENGTH"]) * multFactor);
                abapTypes[i] = AbapColumn.FromAbapTypeId((string)rfcField["TYPE"]);
            }

            ColumnsCount = columnOffsets.Length;
        }

        internal void SetRfcRows(RFCStructureCollection rows)
        {
            rfcRows = rows ?? throw new ArgumentNullException(nameof(rows));
            RowsCount = rfcRows.Count;
            selectedRow = null;
            selectedRowIndex = null;
        }

        internal string GetValueRaw(int columnIndex)
        {
            if (!this.selectedRowIndex.HasValue)
            {
                throw new InvalidOperationException("No row selected");
            }
            if (0 > columnIndex || ColumnsCount <= columnIndex)
            {
                throw new ArgumentOutOfRangeException(nameof(columnIndex), columnIndex, null);
            }
            try
            {
                // A slice that runs past the end of the row makes decoding throw, which is
                // reported as ValueAccessException with the column and row. Only trailing blanks
                // are removed.
                return encoding.GetString(selectedRow, columnOffsets[columnIndex], columnLengths[columnIndex])?.TrimEnd(' ');
            }
            catch (Exception ex)
            {
                throw new ValueAccessException(columnIndex, this.selectedRowIndex.Value, ex);
            }
        }

        public object GetValue(int columnIndex)
        {
            string raw = GetValueRaw(columnIndex);
            try
            {
                // Parse failures are rethrown with the raw text included, to show which value
                // could not be converted.
                return AbapString.Parse(raw, abapTypes[columnIndex]);
            }
            catch (Exception ex)
            {
                throw new ValueAccessException(columnIndex, this.selectedRowIndex.Value, raw, ex);
            }
        }

        public RfcReadTableResult ShallowCopy() => new RfcReadTableResult(this);
        IResultTable IResultTable.ShallowCopy() => ShallowCopy();
    }
}
