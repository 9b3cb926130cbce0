/*
 * RFCTableCollection is a name-addressable list of RFCTable objects backed by a NamedList, so
 * tables can be reached by index or by name. It adds helpers that run over all tables: alignment
 * of their row layouts, selection of the supplied ones, and XML persistence that writes each table
 * as one element holding its column schema followed by its rows. ToRfcValues sums the row bytes of
 * every table, allocates one unmanaged buffer of that size, and serializes the tables into it back
 * to back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Wellano.Common;

namespace ERPConnect
{
    public sealed class RFCTableCollection : IList<RFCTable>, IXmlPersist
    {
        private readonly NamedList<RFCTable> tables;

        public int Count
        {
            get { return tables.Count; }
        }
        bool ICollection<RFCTable>.IsReadOnly
        {
            get { return false; }
        }
        public RFCTableCollection()
        {
            tables = new NamedList<RFCTable>();
        }
        public RFCTableCollection(int capacity)
        {
            tables = new NamedList<RFCTable>(capacity);
        }

        public IEnumerator<RFCTable> GetEnumerator()
        {
            return tables.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void CopyTo(RFCTable[] array, int arrayIndex)
        {
            tables.CopyTo(array, arrayIndex);
        }

        public bool Contains(RFCTable item)
        {
            return tables.Contains(item);
        }
        /// <summary>
        /// Looks up by name through NamedList.TryGetIndex without returning the position.
        /// </summary>
        public bool Contains(string name)
        {
            int unusedIndex;
            return tables.TryGetIndex(name, out unusedIndex);
        }
        public int IndexOf(RFCTable item)
        {
            return tables.IndexOf(item);
        }

        public RFCTable this[int index]
        {
            get { return tables[index]; }
            set { tables[index] = value; }
        }
        public RFCTable this[string name]
        {
            get { return tables[name]; }
            set { tables[name] = value; }
        }
        public void Add(RFCTable newTable)
        {
            tables.Add(newTable);
        }
        /// <summary>
        /// Creates an empty table whose name is upper-cased and trimmed by the RFCTable
        /// constructor, adds it, and returns it for filling.
        /// </summary>
        public RFCTable Add(string name)
        {
            RFCTable result = new RFCTable(name);
            Add(result);
            return result;
        }
        public void Insert(int index, RFCTable item)
        {
            tables.Insert(index, item);
        }
        public void RemoveAt(int index)
        {
            tables.RemoveAt(index);
        }
        public void RemoveAt(string parameterName)
        {
            tables.RemoveAt(parameterName);
        }

        public bool Remove(RFCTable item)
        {
            return tables.Remove(item);
        }

        public void Clear()
        {
            tables.Clear();
        }

        /// <summary>
        /// Each table becomes one element named from its table name, holding the column schema
        /// first and then the row data; Read expects that order.
        /// </summary>
        void IXmlPersist.Write(XmlWriter writer)
        {
            foreach (RFCTable table in this)
            {
                string xmlName = XmlHelper.OriginalNameToXmlName(table.Name);

                writer.WriteStartElement(xmlName);

                ((IXmlPersist)table.Columns).Write(writer);
                ((IXmlPersist)table).Write(writer);

                writer.WriteEndElement();
            }
        }

        void IXmlPersist.Read(XmlReader reader)
        {
            // Reads consecutive table elements until the reader is no longer on a start element.
            // Empty elements are consumed without adding a table.
            while (reader.IsStartElement())
            {
                string originalName = XmlHelper.XmlNameToOriginalName(reader.Name);

                if (reader.IsEmptyElement)
                {
                    reader.ReadStartElement();
                    continue;
                }
                
                reader.ReadStartElement();

                // A table is built only when its first child is a "Structure" element holding the
                // columns; an "item" element after it is optional and carries the rows. Any other
                // first child is passed over with Skip.
                if (reader.IsStartElement("Structure"))
                {
                    RFCTableColumnCollection columns = new RFCTableColumnCollection();
                    ((IXmlPersist)columns).Read(reader);
                    RFCTable newTable = new RFCTable(originalName, columns);
                    if (reader.IsStartElement("item"))
                    {
                        ((IXmlPersist)newTable).Read(reader);
                    }

                    Add(newTable);

                    reader.ReadEndElement();

                    continue;
                }
                reader.Skip();
            }
        }
        /// <summary>
        /// The result holds the same table instances as this collection, not copies, limited to
        /// those whose IsSupplied is true.
        /// </summary>
        internal RFCTableCollection NewSuppliedTables()
        {
            RFCTableCollection result = new RFCTableCollection(Count);
            foreach (RFCTable table in this)
            {
                if (table.IsSupplied)
                    result.Add(table);
            }
            return result;
        }

        internal void Align(bool isUnicode)
        {
            foreach (RFCTable table in this)
            {
                table.Align(isUnicode);
            }
        }

        /// <summary>
        /// Sizes the buffer as the sum of RowLength times row count over all tables. For example, 3
        /// rows of 100 bytes plus 2 rows of 50 bytes gives 400 bytes. The checked arithmetic throws
        /// OverflowException instead of wrapping. Each table writes its rows through a single
        /// RfcWriter, one after another in collection order. If writing fails, the buffer is
        /// disposed before the exception is rethrown, and the caller owns the returned buffer.
        /// </summary>
        internal unsafe ByteBuffer ToRfcValues(SAPEncodingInfo sapEncodingInfo)
        {
            int tableCount = Count;
            long byteCount = 0;
            for (int i = 0; tableCount > i; ++i)
            {
                RFCTable table = this[i];
                byteCount = checked(byteCount + (table.Columns.RowLength * table.Rows.Count));
            }
            ByteBuffer result = ByteBuffer.Allocate(checked((ulong)byteCount));
            try
            {
                byte* currentPosition = result.Start;

                RfcWriter rfcWriter = RfcWriter.Create(currentPosition, sapEncodingInfo);
                for (int i = 0; tableCount > i; ++i)
                {
                    ((IRfcSerializable)this[i]).Write(rfcWriter);
                }
                return result;
            }
            catch
            {
                result.Dispose();
                result = null;
                throw;
            }
        }
    }
}
