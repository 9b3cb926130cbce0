/*
 * RFCTable models a named table whose columns are described by an RFCTableColumnCollection and
 * whose rows live in an RFCStructureCollection built on that same column set. A table is created
 * empty or filled with columns fetched over an R3Connection by structure name. Rows are then
 * added, indexed by position or column name, and copied from another table. The table can be
 * exported to ADO.NET DataTables, optionally narrowed to chosen columns and filtered. XML
 * persistence and RFC serialization of the row data are delegated to the row collection, and
 * ReadRow fills one row at a time from an RfcReader.
 */
using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Xml;
using Wellano.Xml;

namespace ERPConnect
{
    /// <summary>
    /// Column layout and row data are held as two linked objects: rows is always created from the
    /// current columns instance, so both describe the same layout.
    /// </summary>
    public sealed class RFCTable : Wellano.Common.IHasName, IRfcSerializable, IXmlValue, IXmlPersist
    {
        /// <summary>
        /// Kept upper-case; the constructors also trim it.
        /// </summary>
        string name = string.Empty;
        /// <summary>
        /// Shared with rows, so columns is only ever cleared and refilled in place, never replaced.
        /// </summary>
        RFCTableColumnCollection columns;
        /// <summary>
        /// Replaced wholesale by NewRows, so a reference taken from Rows earlier can point to a
        /// detached collection afterwards.
        /// </summary>
        RFCStructureCollection rows;

        /// <summary>
        /// A table built this way is named "DUMMY" and has no columns until some are added or
        /// retrieved.
        /// </summary>
        public RFCTable()
            : this("DUMMY")
        {
        }

        public RFCTable(string name)
            : this(name, new RFCTableColumnCollection())
        {
        }

        /// <summary>
        /// Defaults to true; RFCTableCollection.NewSuppliedTables keeps only tables with this flag
        /// set.
        /// </summary>
        public bool IsSupplied { get; set; } = true;

        /// <summary>
        /// Name and columns must both be non-null; the name is stored upper-cased and trimmed, so "
        /// items" becomes "ITEMS".
        /// </summary>
        public RFCTable(string name, RFCTableColumnCollection columns)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            this.name = name.ToUpperInvariant().Trim();

            if (columns == null)
                throw new ArgumentNullException("columns");
            this.columns = columns;
            // The row collection is bound to the very columns instance passed in, not to a copy.
            rows = new RFCStructureCollection(columns);
        }

        public RFCTableColumnCollection Columns
        {
            get
            {
                return columns;
            }
        }
        public RFCStructureCollection Rows
        {
            get
            {
                return rows;
            }
        }

        public string Name
        {
            [SuppressMessage("Microsoft.Design", "CA1062:Überprüfen Sie Argumente auf NULL-Verweis", Justification = "Keine Anzeige" )]
            get { return name; }
            // Upper-cases the new name but, unlike the constructor, does not trim it.
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                name = value.ToUpperInvariant();
            }
        }

        public int RowCount
        {
            get
            {
                return rows.Count;
            }
        }

        /// <summary>
        /// Reads the "PARAMETER" field of the given structure as the table name and its "TABNAME"
        /// field as the structure whose column layout is then fetched over the connection.
        /// </summary>
        internal static RFCTable CreateFromDataDictionary(RFCStructure rfcFunInt, R3Connection r3Connection)
        {
            string name = (string)rfcFunInt["PARAMETER"];

            string tabname = (string)rfcFunInt["TABNAME"];

            RFCTable result = new RFCTable(name);
            result.RetrieveColumnsByStructure(tabname, r3Connection);
            return result;
        }

        /// <summary>
        /// Replaces the column layout with the one fetched for structureName, refilling the
        /// existing collections so rows stays bound to the same columns object.
        /// </summary>
        public void RetrieveColumnsByStructure(string structureName, R3Connection connection)
        {
            if (structureName == null)
                throw new ArgumentNullException("structureName");
            if (connection == null)
                throw new ArgumentNullException("connection");

            // Rows are dropped first because they were shaped by the old column layout.
            rows.Clear();
            columns.Clear();

            RFCTableColumnCollection newColumns = RFCTableColumnCollection.Retrieve(structureName, connection);
            // Metadata is copied onto the existing collection rather than swapping in newColumns,
            // which keeps the rows' column reference valid.
            columns.ABAPStructureName = newColumns.ABAPStructureName;
            columns.RowLength = newColumns.RowLength;

            int columnCount = newColumns.Count;
            for (int i = 0; i != columnCount; i++)
            {
                columns.Add(newColumns[i]);
            }

            // Includes are copied the same way so the existing collection carries everything the
            // retrieved one holds.
            int columnAliasCount = newColumns.Includes.Count;
            for (int i = 0; i != columnAliasCount; i++)
            {
                columns.Includes.Add(newColumns.Includes[i]);
            }
        }

        public object this[int rowIndex]
        {
            get { return rows[rowIndex]; }
        }
        public object this[int rowIndex, int columnIndex]
        {
            get { return rows[rowIndex, columnIndex]; }
            set { rows[rowIndex, columnIndex] = value; }
        }
        public object this[int rowIndex, string columnName]
        {
            get { return rows[rowIndex, columnName]; }
            set { rows[rowIndex, columnName] = value; }
        }

        /// <summary>
        /// Computes the layout only when RowLength is still 0; a table whose columns already carry
        /// a row length is left untouched.
        /// </summary>
        internal void Align(bool isUnicode)
        {
            if (columns.RowLength == 0)
            {
                columns.Align(isUnicode);
                // If alignment still yields 0, the table has no usable row width and an
                // ERPException is raised.
                if (columns.RowLength == 0)
                    throw new ERPException(Messages.Tablehaswidth0);
            }
        }

        public RFCStructure AddRow()
        {
            return rows.Add();
        }

        /// <summary>
        /// Maps an RFC column type to the CLR type used for a DataTable column; character-like and
        /// byte types become string, and any unlisted type, such as a nested structure or table,
        /// throws ERPException.
        /// </summary>
        private static Type RFCTypeToSystemType(RFCTYPE rfcType)
        {
            switch (rfcType)
            {
                case RFCTYPE.CHAR:
                case RFCTYPE.DATE:
                case RFCTYPE.TIME:
                case RFCTYPE.BYTE:
                case RFCTYPE.NUM:
                case RFCTYPE.STRING:
                    return typeof(string);
                case RFCTYPE.BCD:
                    return typeof(decimal);
                case RFCTYPE.INT:
                case RFCTYPE.INT2:
                case RFCTYPE.INT1:
                    return typeof(int);
                case RFCTYPE.FLOAT:
                    return typeof(double);
                case RFCTYPE.INT8:
                    return typeof(long);
                case RFCTYPE.UTCLONG:
                    return typeof(DateTime);
                default:
                    throw new ERPException(string.Format(CultureInfo.InvariantCulture, Messages.CannotconvertRFCtype_0_toascalarsystemtype, rfcType));
            }
        }

        /// <summary>
        /// selectedColumns holds physical column indexes in output order, so { 2, 0 } makes column
        /// 2 the first DataTable column and column 0 the second.
        /// </summary>
        private DataTable ToADOTable(int[] selectedColumns)
        {
            int columnCount = selectedColumns.Length;
            
            DataTable dataTable = new DataTable(name);
            // An invariant locale keeps sorting, comparison and filtering on the DataTable
            // independent of the current culture.
            dataTable.Locale = CultureInfo.InvariantCulture;


            for (int columnIndex = 0; columnIndex < columnCount; ++columnIndex)
            {
                int physicalColumnIndex = selectedColumns[columnIndex];

                string columnName = columns[physicalColumnIndex].Name;
                Type columnType = RFCTypeToSystemType(columns[physicalColumnIndex].Type);

                dataTable.Columns.Add(columnName, columnType);
            }

            int rowCount = Rows.Count;

            // Pre-sizing to the known row count avoids growing the table while rows are added.
            dataTable.MinimumCapacity = rowCount;

            // One builder is reused for every byte array to avoid allocating a new one per cell.
            StringBuilder hexStringBuilder = new StringBuilder();

            for (int rowIndex = 0; rowIndex < rowCount; ++rowIndex)
            {
                object[] row = new object[columnCount];

                for (int columnIndex = 0; columnIndex < columnCount; ++columnIndex)
                {
                    object value = rows[rowIndex, selectedColumns[columnIndex]];
                    // Byte array values cannot be placed in the string column directly, so they
                    // are turned into upper-case hex text.
                    byte[] asByteArray = value as byte[];
                    if (asByteArray == null)
                    {
                        row[columnIndex] = value;
                    }
                    else
                    {
                        int byteCount = asByteArray.Length;

                        hexStringBuilder.Length = 0;
                        // Two hex characters are needed per byte; checked makes an oversized array
                        // throw OverflowException instead of wrapping.
                        int newCapacity = checked(byteCount * 2);
                        if (hexStringBuilder.Capacity < newCapacity)
                        {
                            hexStringBuilder.Capacity = newCapacity;
                        }
                        for (int i = 0; i != byteCount; ++i)
                        {
                            // For bytes { 0x0A, 0xFF } the cell receives "0AFF".
                            hexStringBuilder.Append(asByteArray[i].ToString("X2", CultureInfo.InvariantCulture));
                        }
                        row[columnIndex] = hexStringBuilder.ToString();
                    }
                }
                dataTable.Rows.Add(row);
            }
            return dataTable;
        }

        /// <summary>
        /// Selects every column in its physical order, from 0 to Count - 1.
        /// </summary>
        public DataTable ToADOTable()
        {
            int columnCount = columns.Count;

            int[] selectedColumns = new int[columnCount];
            for (int i = 0; i < columnCount; ++i)
            {
                selectedColumns[i] = i;
            }

            return ToADOTable(selectedColumns);

        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Keine Anzeige" )]
        public DataTable ToADOTable(string[] columnNames)
        {
            int columnNamesLength = columnNames.Length;
            int[] selectedColumns = new int[columnNamesLength];

            int columnCount = columns.Count;

            for (int i = 0; i < columnNamesLength; ++i)
            {
                if (columnNames[i] == null)
                    throw new ArgumentException("array elements must not be null", "columnNames");

                string name = columnNames[i].Trim().ToUpperInvariant();

                bool found = false;

                for (int j = 0; j < columnCount; ++j )
                {
                    if (columns[j].Name == name)
                    {
                        selectedColumns[i] = j;
                        found = true;
                        break;
                    }
                }

                if (!found)
                    throw new ArgumentOutOfRangeException(string.Format(CultureInfo.InvariantCulture, Messages.CouldnotfindElement_0, name));
            }

            return ToADOTable(selectedColumns);
        }

        /// <summary>
        /// filter is a DataTable.Select expression applied after the full table has been built.
        /// </summary>
        public DataTable ToADOTable(string filter)
        {
            DataTable tempTable = ToADOTable();

            return FilterDataTable(filter, tempTable);
        }

        public DataTable ToADOTable(string[] columnNames, string filter)
        {
            DataTable tempTable = ToADOTable(columnNames);

            return FilterDataTable(filter, tempTable);
        }

        /// <summary>
        /// Select returns rows that still belong to the source table, so a schema-only Clone is
        /// filled with copies of their values, giving a standalone DataTable.
        /// </summary>
        private static DataTable FilterDataTable(string filter, DataTable dataTable)
        {
            DataRow[] selectedDataRows = dataTable.Select(filter);

            int newRowCount = selectedDataRows.Length;
            DataTable newTable = dataTable.Clone();

            int newColumnCount = newTable.Columns.Count;
            newTable.MinimumCapacity = newRowCount;

            for (int i = 0; i < newRowCount; ++i)
            {
                DataRow newRow = newTable.NewRow();
                for (int j = 0; j < newColumnCount; ++j)
                {
                    newRow[j] = selectedDataRows[i][j];
                }
                newTable.Rows.Add(newRow);
            }

            return newTable;
        }

        /// <summary>
        /// Only the row data is written; the column layout is written separately by
        /// RFCTableCollection.
        /// </summary>
        void IXmlValue.Write(XmlWriter writer)
        {
            IXmlValue xw = rows;
            xw?.Write(writer);
        }

        void IXmlValue.Read(SlimXmlReader reader)
        {
            ((IXmlValue)rows)?.Read(reader);
        }

        void IXmlPersist.Write(XmlWriter writer)
        {
            ((IXmlPersist)rows).Write(writer);
        }

        void IXmlPersist.Read(XmlReader reader)
        {
            ((IXmlPersist)rows).Read(reader);
        }

        public void Clear()
        {
            rows.Clear();
        }

        public int RowLength()
        {
            return columns.RowLength;
        }

        /// <summary>
        /// Discards all rows by creating a new collection on the same columns, unlike Clear, which
        /// empties the existing collection in place.
        /// </summary>
        public void NewRows()
        {
            rows = new RFCStructureCollection(columns);
        }

        void IRfcSerializable.Write(RfcWriter rfcWriter)
        {
            ((IRfcSerializable)rows).Write(rfcWriter);
        }

        /// <summary>
        /// position is ignored and the whole table is written.
        /// </summary>
        void IRfcSerializable.Write(RfcWriter rfcWriter, int position)
        {
            ((IRfcSerializable)this).Write(rfcWriter);
        }

        /// <summary>
        /// Reading a whole table through this interface is not supported, and the positional
        /// overload below forwards here; rows are filled through ReadRow instead.
        /// </summary>
        void IRfcSerializable.Read(RfcReader rfcReader)
        {
            throw new NotSupportedException();
        }

        void IRfcSerializable.Read(RfcReader rfcReader, int position)
        {
            ((IRfcSerializable)this).Read(rfcReader);
        }

        /// <summary>
        /// Any failure while reading a row is rethrown as ERPException naming the table, with the
        /// cause kept as the inner exception.
        /// </summary>
        internal void ReadRow(RfcReader rfcReader, int rowIndex)
        {
            try
            {
                rows.ReadRow(rfcReader, rowIndex);
            }
            catch (Exception e)
            {
                throw new ERPException(string.Format(CultureInfo.InvariantCulture, "Error while converting table '{0}'", Name), e);
            }
        }

        /// <summary>
        /// Copies data column by column, matching columns by name; source columns with no
        /// same-named target column are skipped. Copying stops early when the source has no rows.
        /// When the target has fewer rows, new rows are added so every source row has a target,
        /// while surplus target rows are kept unchanged.
        /// </summary>
        public void CopyValues(RFCTable copyFrom)
        {
            int count = copyFrom.columns.Count;
            int rowsCount = copyFrom.rows.Count;
            int rowsCountTarget = rows.Count;

            //rows with entries?
            if (rowsCount == 0)
                return;

            //refill required
            if (rowsCountTarget < rowsCount)
            {
                // Capacity is raised once before adding rows, so the collection does not grow step
                // by step.
                rows.Capacity = rowsCount;
                for (int cnt = rowsCountTarget; rowsCount > cnt; cnt++)
                    AddRow();
            }

            for (int column = 0; count > column; column++)
            {
                int targetColumnIndex;
                RFCTableColumn copyColumn = copyFrom.columns[column];

                if (columns.TryGetIndex(copyColumn.Name, out targetColumnIndex))
                {
                    Action<int> action;

                    // Nested tables and structures are copied recursively into the target's
                    // existing nested objects, not assigned by reference; every other type is
                    // copied as a plain value.
                    switch (copyColumn.Type)
                    {
                        case RFCTYPE.ITAB:
                            action = (int rowIndex) =>
                            {
                                RFCTable targetTable = (RFCTable)this[rowIndex, targetColumnIndex];
                                RFCTable sourceTable = (RFCTable)copyFrom[rowIndex, column];

                                targetTable.CopyValues(sourceTable);
                            };
                            break;
                        case RFCTYPE.STRUCTURE:
                            action = (int rowIndex) =>
                            {
                                RFCStructure targetStructure = (RFCStructure)this[rowIndex, targetColumnIndex];
                                RFCStructure sourceStructure = (RFCStructure)copyFrom[rowIndex, column];

                                targetStructure.CopyValues(sourceStructure);
                            };
                            break;
                        default:
                            action = (int rowIndex) =>
                            {
                                this[rowIndex, targetColumnIndex] = copyFrom[rowIndex, column];
                            };
                            break;
                    }
                    // For example, a source with 3 rows copied into a target with 1 row adds 2
                    // rows first, and then rows 0 through 2 receive this column's values.
                    for (int rowIndex = 0; rowsCount > rowIndex; ++rowIndex)
                    {
                        action(rowIndex);
                    }
                }
            }
        }

    }
}
