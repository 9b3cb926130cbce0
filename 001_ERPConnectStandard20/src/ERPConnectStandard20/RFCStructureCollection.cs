using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Wellano.Xml;

namespace ERPConnect
{
	/// <summary>
	/// Represents a collection of structures
	/// </summary>
	public sealed class RFCStructureCollection : IList<RFCStructure>, IRfcSerializable, IXmlValue, IXmlPersist
	{
        //change from array to list of structures - this is slower, but avoid exceptions of type 'Collection was modified enumeration operation may not execute'
        private readonly List<RFCStructure> structures = new List<RFCStructure>();

		#region public properties

		/// <summary>
		/// Returns the number of structures in the collection
		/// </summary>
        public int Count
        {
            get
            {
                return structures.Count;
            }
        }

        bool ICollection<RFCStructure>.IsReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets or sets the number of elements that the structure collection can contain.
        /// </summary>
        /// <value>The total number of elements the collection can contain without resizing. </value>
        /// <exception cref="T:System.ArgumentOutOfRangeException">The value assigned is out of the valid range of capacity.</exception>
        public int Capacity
        {
            get
            {
                return structures.Capacity;
            }
            set
            {
                // Setting the capacity below Count throws ArgumentOutOfRangeException.
                structures.Capacity = value;
            }
        }

		#endregion public properties

		#region .ctor

        public RFCStructureCollection(RFCTableColumnCollection columns)
        {
            // Null columns are rejected. The parameterless constructor supplies a fresh, empty
            // column collection.
            this.columns = columns ?? throw new ArgumentNullException("columns");
        }

        /// <summary>
        /// Creates a <see cref="RFCStructureCollection" />.
        /// </summary>
        public RFCStructureCollection() : this (new RFCTableColumnCollection())
        {
        }

		#endregion .ctor

		#region Check methods

        private void ValidateStructure(RFCStructure structure)
        {
            if (structure == null)
                throw new ArgumentNullException("structure");

            // Columns must be the very same instance, not just an equal one, so every row in the
            // collection shares one column layout.
            if (!ReferenceEquals(structure.Columns, columns))
                throw new ArgumentException(Messages.Cantaddthisstructurebecausethecolumnshavetobethesame, "structure");
        }
		#endregion

        #region interface implementation

        /// <summary>
        /// Returns an enumerator for this collection that allows foreach looping.
        /// </summary>
        /// <returns>An enumerator</returns>
        public IEnumerator<RFCStructure> GetEnumerator()
        {
            return structures.GetEnumerator();
        }

        /// <summary>
        /// Returns an enumerator for this collection that allows foreach looping.
        /// </summary>
        /// <returns>An enumerator</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Copies the structures from this collection into a target array
        /// </summary>
        /// <param name="array">Target array</param>
        /// <param name="arrayIndex">Target index</param>
        public void CopyTo(RFCStructure[] array, int arrayIndex)
        {
            structures.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Returns if a certain RFC structure is contained in the collection.
        /// </summary>
        public bool Contains(RFCStructure item)
        {
            return structures.Contains(item);
        }

        /// <summary>
        /// Returns the index of a certain RFC structure.
        /// </summary>
        public int IndexOf(RFCStructure item)
        {
            return structures.IndexOf(item);
        }

        /// <summary>
        /// Sets or gets a structure in the collection
        /// </summary>
        /// <remarks>Warning: The old structure is replaced by the new one. Unlike the DataTable
        /// class, the old structure does not listen to changes on the new structure.</remarks>
        public RFCStructure this[int index]
        {
            get { return structures[index]; }
            set
            {
                // Replacing a row is held to the same column rule as Add. Reading a row is not
                // checked.
                ValidateStructure(value);
                structures[index] = value; 
            }
        }

        /// <summary>
        /// Gets or sets one value from this collection
        /// </summary>
        /// <param name="rowIndex">Row index</param>
        /// <param name="columnIndex">Column index</param>
        /// <return>Returns an object of a valid ABAP type. Might be a undefined if no conversion is defined</return>
        public object this[int rowIndex, int columnIndex]
        {
            // The row index is checked by the list, and the column index by the structure.
            get { return structures[rowIndex][columnIndex]; }
            set { structures[rowIndex][columnIndex] = value; }
        }

        /// <summary>
        /// Gets or sets one value from this collection
        /// </summary>
        /// <param name="rowIndex">Row index</param>
        /// <param name="columnName">Column name</param>
        /// <return>Returns an object of a valid ABAP type. Might be a undefined if no conversion is defined</return>
        public object this[int rowIndex, string columnName]
        {
            get { return structures[rowIndex][columnName]; }
            set { structures[rowIndex][columnName] = value; }
        }

        /// <summary>Adds a new <see cref="RFCStructure" /> to the collection.</summary>
        /// <param name="newStructure">Structure to be added</param>
        /// <exception cref="ArgumentNullException">The structure to be added may not be null.</exception>
        /// <exception cref="ArgumentException"><paramref name="newStructure" /> does not match the structure colection.</exception>
        public void Add(RFCStructure newStructure)
        {
            ValidateStructure(newStructure);

            structures.Add(newStructure);
        }

        public RFCStructure Add()
        {
            // The new row is built on this collection's columns, so it needs no validation.
            var newStructure = new RFCStructure(columns);
            structures.Add(newStructure);

            return newStructure;
        }

        /// <summary>
        /// Inserts a structure at a specific index
        /// </summary>
        /// <param name="index">Index</param>
        /// <param name="item">Structure to be inserted</param>
        /// <exception cref="ArgumentNullException">The structure to be added may not be null.</exception>
        /// <exception cref="ArgumentException"><paramref name="item" /> does not match the structure colection.</exception>
        public void Insert(int index, RFCStructure item)
        {
            ValidateStructure(item);
            structures.Insert(index, item);
        }

        /// <summary>
        /// Removes a specific structure
        /// </summary>
        public void RemoveAt(int index)
        {
            structures.RemoveAt(index);
        }

        /// <summary>
        /// Removes a specific structure from the collection
        /// </summary>
        public bool Remove(RFCStructure item)
        {
            return structures.Remove(item);
        }

        /// <summary>
        /// Removes all structures from the collection.
        /// </summary>
        public void Clear()
        {
            structures.Clear();
        }
        #endregion

        #region internal methods

        /// <summary>
        /// Reinitializes the structure collection with fresh structures
        /// </summary>
        /// <param name="count">Number of structures to create</param>
        internal void Reset(int count)
        {
            // Clear comes first because setting Capacity below the current Count throws. A
            // negative count throws here too, and zero leaves the collection empty.
            structures.Clear();
            structures.Capacity = count;
            // Checked increment, so an overflow throws instead of wrapping around.
            for (var i = 0; count > i; i = checked(i + 1))
            {
                structures.Add(new RFCStructure(columns, false));
            }
        }

        #endregion

        #region IRfcSerializable, IXmlValue, IXmlPersist members

        private RFCTableColumnCollection columns;

        void IRfcSerializable.Write(RfcWriter rfcWriter)
        {
            // NOTE - THIS IS THE ONLY USED:

            //Write all elements
            for (int i = structures.Count, j = 0; i > j; j = checked(j + 1))
            {
                ((IRfcSerializable)structures[j]).Write(rfcWriter);
            }
        }

        void IRfcSerializable.Write(RfcWriter rfcReader, int position)
        {
            // Positional writes are not supported. Only the sequential Write above serializes the
            // rows.
            throw new NotSupportedException();
        }

        void IRfcSerializable.Read(RfcReader rfcReader)
        {
            // Whole-collection reads are not supported. Rows are read one at a time through
            // ReadRow.
            throw new NotSupportedException();
        }

        void IRfcSerializable.Read(RfcReader rfcReader, int position)
        {
            throw new NotSupportedException();
        }

        internal void ReadRow(RfcReader rfcReader, int rowIndex)
        {
            // Any failure, including a row index outside 0..Count-1, is rethrown as an
            // ERPException carrying the row number, with the original as the inner exception.
            try
            {
                ((IRfcSerializable)structures[rowIndex]).Read(rfcReader);
            }
            catch (Exception e)
            {
                throw new ERPException(string.Format(CultureInfo.InvariantCulture, "Error while converting row number {0}", rowIndex), e);
            }
        }

        void IXmlValue.Write(XmlWriter writer)
        {
            for (int i = 0; i < Count; i = checked(i + 1))
            {
                // A structure that does not implement IXmlValue is skipped, and no empty item
                // element is written for it.
                var structureValue = this[i] as IXmlValue;

                if (structureValue != null)
                {
                    writer.WriteStartElement("item");
                    structureValue.Write(writer);
                    // WriteFullEndElement writes an explicit end tag even when the item has no
                    // content.
                    writer.WriteFullEndElement();
                }
            }
        }

        void IXmlValue.Read(SlimXmlReader reader)
        {
            // Reading replaces the existing rows rather than appending to them.
            Clear();

            // The loop ends at the first read result that is not a start tag.
            while (reader.Read() == SlimXmlReadResult.StartTag)
            {
                // New rows are built on the shared columns, so Add's column check passes.
                var structure = new RFCStructure(columns);
                ((IXmlValue)structure).Read(reader);
                Add(structure);
            }
        }

        void IXmlPersist.Write(XmlWriter writer)
        {
            // Enumerating the list means that adding or removing rows during the write throws
            // InvalidOperationException.
            foreach (var structure in this)
            {
                ((IXmlPersist)structure).Write(writer);
            }
        }

        void IXmlPersist.Read(XmlReader reader)
        {
            // Unlike the IXmlValue read, this one appends to any existing rows. Each structure's
            // Read must move the reader past its item, otherwise the loop never ends.
            while (reader.IsStartElement("item"))
            {
                var structure = new RFCStructure(columns);
                ((IXmlPersist)structure).Read(reader);
                Add(structure);
            }
        }
        #endregion
    }
}
