using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using Wellano.Common;
using Wellano.Xml;

namespace ERPConnect
{
    /// <summary>
    /// Represents a structure or a work area of an ABAP internal table.
    /// </summary>
    public sealed class RFCStructure : IRfcSerializable, IXmlValue, IXmlPersist
	{
		#region private members

		RFCTableColumnCollection columns;
		int count;
		readonly object[] values;
		
		/// <summary>Returns the total length of the fields</summary>
		public int Length
		{
			get { return columns.RowLength; }
		}

        #endregion

        internal RFCStructure (RFCTableColumnCollection columns, bool setDefaultValues)
        {
            if (columns == null)
                throw new ArgumentNullException("columns");

            this.columns = columns;
            this.count = this.columns.Count;
            this.values = new object[count];

            if (setDefaultValues)
                SetDefaultValues();
        }

		#region .ctor

		/// <summary>Constructor that takes no arguments.</summary>
		public RFCStructure() : this (new RFCTableColumnCollection())
		{
		}

        /// <summary>
        /// Constructor that accepts a list of columns.
        /// </summary>
        /// <param name="columns">Column list</param>
        /// <exception cref="ArgumentNullException"><paramref name="columns" /> must not be <see langword="null" />;</exception>
        public RFCStructure(RFCTableColumnCollection columns) : this (columns, true)
        {
        }

		/// <summary>
		/// Sets all structure values to their start value
		/// </summary>
		private void SetDefaultValues()
		{
			//All values are initialized to the right type
			for (var i = 0; i < count; i++)
			{
				var fieldLength = columns[i].Length;

				switch (columns[i].Type)
				{
                    case RFCTYPE.NUM:
                        values[i] = new String('0', fieldLength);
						break;

					case RFCTYPE.DATE:
						values[i] = "00000000";
						break;

					case RFCTYPE.TIME:
						values[i] = "000000";
						break;

					case RFCTYPE.BCD:
						values[i] = 0.0M;
						break;

					case RFCTYPE.INT:
						values[i] = 0;
						break;

                    case RFCTYPE.INT2:
                        values[i] = (short)0;
                        break;

                    case RFCTYPE.INT1:
                        values[i] = (byte) 0;
                        break;

                    case RFCTYPE.INT8:
                        values[i] = 0L;
                        break;

                    case RFCTYPE.UTCLONG:
                        values[i] = UtcLong.Undefined;
                        break;

                    case RFCTYPE.FLOAT:
						values[i] = 0.0D;
						break;

                    case RFCTYPE.DECF16:
                    case RFCTYPE.DECF34:
					case RFCTYPE.BYTE:
						values[i] = new Byte[fieldLength];
						break;

					case RFCTYPE.STRING:
						values[i] = "";
						break;

					case RFCTYPE.XSTRING:
						values[i] = new Byte[0];
						break;

					case RFCTYPE.STRUCTURE:
						values[i] = new RFCStructure(columns[i].NestedColumns);
						break;

					case RFCTYPE.ITAB:
						values[i] = new RFCTable(columns[i].Name, columns[i].NestedColumns);
						break;

                    case RFCTYPE.CHAR:
					default:
                        values[i] = new String(' ', fieldLength);
						break;
				}
			}
		}

		#endregion

		#region public properties

		/// <summary>Returns the list of columns</summary>
		public RFCTableColumnCollection Columns
		{
			get { return columns; }
		}

		/// <summary>Gets or sets a column value by index.</summary>
		/// <value>Value to set; must bei a valid ABAP type and match the column type</value>
		/// <exception cref="RFCCodePageException">Auto-code page conversion is off when accessing a character or XSTRING field</exception>
		public object this[int index]
		{
			get { return values[index]; }
			set
			{
				if (index >= columns.Count)
					throw new ArgumentOutOfRangeException(string.Format(CultureInfo.InvariantCulture, Messages.CouldnotfindElement_0, index.ToString(CultureInfo.InvariantCulture)));

				if (value == null)
					throw new ArgumentNullException("value");

				//Value-Conversion
				switch (columns[index].Type)
				{
                    case RFCTYPE.CHAR:
                    case RFCTYPE.NUM:
                    case RFCTYPE.DATE:
                    case RFCTYPE.TIME:
                    case RFCTYPE.STRING:
						value = value.ToString();
						break;

                    case RFCTYPE.BCD:
						try
						{
							value = Convert.ToDecimal(value, CultureInfo.CurrentCulture);
						}
						catch (Exception ex)
						{
							throw new ERPException(string.Format(CultureInfo.InvariantCulture, Messages.Pleasedonotassignavalueoftype_0_toaRFCparameteroftype_1, value.GetType().ToString(), columns[index].Type.ToString()), ex);
						}
						break;

					case RFCTYPE.INT:
						try
						{
							value = Convert.ToInt32(value, CultureInfo.CurrentCulture);
						}
						catch (Exception ex)
						{
							throw new ERPException(string.Format(CultureInfo.InvariantCulture, Messages.Pleasedonotassignavalueoftype_0_toaRFCparameteroftype_1, value.GetType().ToString(), columns[index].Type.ToString()), ex);
						}
						break;

					case RFCTYPE.FLOAT:
						try
						{
							value = Convert.ToDouble(value, CultureInfo.CurrentCulture);
						}
						catch (Exception ex)
						{
							throw new ERPException(string.Format(CultureInfo.InvariantCulture, Messages.Pleasedonotassignavalueoftype_0_toaRFCparameteroftype_1, value.GetType().ToString(), columns[index].Type.ToString()), ex);
						}
						break;

					case RFCTYPE.BYTE:
					case RFCTYPE.XSTRING:
                        if (!(value is byte[]))
							value = StringHelper.ParseHexString(value.ToString());
						break;

					case RFCTYPE.STRUCTURE:
						if (!(value is RFCStructure))
							throw new ERPException(string.Format(CultureInfo.InvariantCulture, Messages.Pleasedonotassignavalueoftype_0_toaRFCparameteroftype_1, value.GetType().ToString(), columns[index].Type.ToString()));
						break;

					case RFCTYPE.ITAB:
						if (!(value is RFCTable))
							throw new ERPException(string.Format(CultureInfo.InvariantCulture, Messages.Pleasedonotassignavalueoftype_0_toaRFCparameteroftype_1, value.GetType().ToString(), columns[index].Type.ToString()));
						break;

                    case RFCTYPE.INT2:
                        try
                        {
                            value = Convert.ToInt16(value, CultureInfo.CurrentCulture);
                        }
                        catch (Exception ex)
                        {
                            throw new ERPException(string.Format(CultureInfo.InvariantCulture, Messages.Pleasedonotassignavalueoftype_0_toaRFCparameteroftype_1, value.GetType().ToString(), columns[index].Type.ToString()), ex);
                        }
                        break;

                    case RFCTYPE.INT1:
                        try
                        {
                            value = Convert.ToByte(value, CultureInfo.CurrentCulture);
                        }
                        catch (Exception ex)
                        {
                            throw new ERPException(string.Format(CultureInfo.InvariantCulture, Messages.Pleasedonotassignavalueoftype_0_toaRFCparameteroftype_1, value.GetType().ToString(), columns[index].Type.ToString()), ex);
                        }
                        break;

                    case RFCTYPE.INT8:
                        try
                        {
                            value = Convert.ToInt64(value, CultureInfo.CurrentCulture);
                        }
                        catch (Exception ex)
                        {
                            throw new ERPException(string.Format(CultureInfo.InvariantCulture, Messages.Pleasedonotassignavalueoftype_0_toaRFCparameteroftype_1, value.GetType().ToString(), columns[index].Type.ToString()), ex);
                        }
                        break;

                    case RFCTYPE.UTCLONG:
                        if (!(value is UtcLong))
                            throw new ERPException(string.Format(CultureInfo.InvariantCulture, Messages.Pleasedonotassignavalueoftype_0_toaRFCparameteroftype_1, value.GetType().ToString(), columns[index].Type.ToString()));
                        break;
				}
				
				values[index] = value;
			}
		}

		/// <summary>Gets or sets the value of a column by name.</summary>
		/// <value>Value to set; must bei a valid ABAP type and match the column type</value>
		/// <exception cref="RFCCodePageException">Auto-code page conversion is off when accessing a character or XSTRING field</exception>
		public object this[string columnName]
		{
			get { return values[columns.NameToIndex(columnName)]; }
			set { this[columns.NameToIndex(columnName)] = value; }
		}
		#endregion

		#region public methods

		/// <summary>Checks if the column is a structure</summary>
		/// <param name="componentName">Column name</param>
		/// <returns><c>True</c> if it is a structure</returns>
		/// <remarks>The method will be deprecated in the future. Use
		///  the <see cref="Type" /> property from the <see cref="RFCTableColumn" />
		///  class instead.</remarks>
		public bool IsStructure(string componentName)
		{
			return columns[componentName].Type == RFCTYPE.STRUCTURE;
		}

		/// <summary>Checks if the column is a structure</summary>
		/// <param name="componentIndex">Column index</param>
		/// <returns><c>True</c> if it is a structure</returns>
		/// <remarks>The method will be deprecated in the future. Use
		///  the <see cref="Type" /> property from the <see cref="RFCTableColumn" />
		///  class instead.</remarks>
		public bool IsStructure(int componentIndex)
		{
			return columns[componentIndex].Type == RFCTYPE.STRUCTURE;
		}

		/// <summary>Checks if the column is a table</summary>
		/// <param name="componentName">Column name</param>
		/// <returns><c>True</c> if it is a table</returns>
		/// <remarks>The method will be deprecated in the future. Use
		/// the <see cref="Type" /> property from the <see cref="RFCTableColumn" />
		/// class instead.</remarks>
		public bool IsTable(string componentName)
		{
			return columns[componentName].Type == RFCTYPE.ITAB;
		}

		/// <summary>Checks if the column is a table</summary>
		/// <param name="componentIndex">Column index</param>
		/// <returns><c>True</c> if it is a table</returns>
		/// <remarks>The method will be deprecated in the future. Use
		///  the <see cref="Type" /> property from the <see cref="RFCTableColumn" />
		///  class instead.</remarks>
		public bool IsTable(int componentIndex)
		{
			return columns[componentIndex].Type == RFCTYPE.ITAB;
		}

        /// <summary>Returns a structure element by name</summary>
        /// <param name="componentName">Column name of type <see cref="Type.STRUCTURE" />.</param>
        public RFCStructure ToStructure(string componentName)
        {
            return (RFCStructure) this[componentName];
        }

        /// <summary>Returns a structure element by index</summary>
        /// <param name="componentIndex">Column index of type <see cref="Type.STRUCTURE" />.</param>
        public RFCStructure ToStructure(int componentIndex)
        {
            return (RFCStructure)this[componentIndex];
        }

        /// <summary>Returns a table element</summary>
        /// <param name="componentName">Column name of type <see cref="Type.ITAB" />.</param>
        public RFCTable ToTable(string componentName)
        {
            return (RFCTable)this[componentName];
        }

        /// <summary>Returns a table element</summary>
        /// <param name="componentIndex">Column index of type <see cref="Type.ITAB" />.</param>
        public RFCTable ToTable(int componentIndex)
		{
			return (RFCTable) this[componentIndex];
		}

        /// <summary>
        /// Sets the value of a RFC structure's cell, with no consideration for type conversions
        /// </summary>
        /// <param name="index">Internal sTable column index</param>
        /// <param name="value">A properly converted valuef or insertion into the deserialized ABAP structure</param>
        public void SetValueInternal(int index, object value)
        {
            if (0 > index || count <= index)
                throw new IndexOutOfRangeException();

            values[index] = value;
        }

		#endregion

        #region XML data conversions

        /// <summary>
        /// Converts a scalar field value to its alpha XML representation
        /// </summary>
        /// <param name="index">Column index; must be a scalar type.</param>
        /// <returns>Return a valid XML (xsd) string with the value content (not yet escaped).</returns>
        internal String ScalarToXmlValue(int index)
        {
            var abapType = columns[index].Type;
            var value = values[index];

            switch (abapType)
            {
                case RFCTYPE.BYTE:
                case RFCTYPE.XSTRING:
                    return Convert.ToBase64String((byte[])value);
                case RFCTYPE.CHAR:
                case RFCTYPE.NUM:
                case RFCTYPE.STRING:
                    return value.ToString();
                case RFCTYPE.DATE:
                    // An 8 character date 'yyyymmdd' is written as 'yyyy-mm-dd'
                    
                    var dateString = value.ToString();

                    if (dateString.Length == 8)
                    {
                        return dateString.Insert(6, "-").Insert(4, "-");
                    }

                    return dateString;

                case RFCTYPE.FLOAT:
                    return ((double)value).ToString("R", StringHelper.DecimalFormatDot);
                case RFCTYPE.BCD:
                case RFCTYPE.INT:
                case RFCTYPE.INT2:
                case RFCTYPE.INT1:
                case RFCTYPE.INT8:
                    return Convert.ToString(value, StringHelper.DecimalFormatDot);
                case RFCTYPE.UTCLONG:
                    return ((UtcLong)value).Ticks.ToString();
                case RFCTYPE.TIME:
                    var valueTimeString = value.ToString();
                    switch (valueTimeString.Length)
                    {
                        case 4:
                            return valueTimeString.Insert(2, ":") + ":00";
                        case 6:
                            return valueTimeString.Insert(4, ":").Insert(2, ":");
                        default:
                            return valueTimeString;
                    };
                default:
                    throw new ERPException(string.Format(CultureInfo.InvariantCulture, Messages.Type_0_notsupportedinthiscontext, abapType.ToString()));
            }
        }

        /// <summary>
        /// Converts a scalar XML value to its ABAP field representation.
        /// </summary>
        /// <param name="index">Column index</param>
        /// <param name="xmlValue">Non-null XML value <i>(leave out auto-AML collections and item elements;
        /// it is possible that no XML text nodes are available, which means that the
        /// value shall be interperted as an empty string)</i>.</param>
        internal void XmlToScalarValue(int index, string xmlValue)
        {
            var abapType = columns[index].Type;
            switch (abapType)
            {
                case RFCTYPE.BCD:
                    if (string.IsNullOrEmpty(xmlValue))
                        values[index] = 0.0M;
                    else
                        values[index] = Convert.ToDecimal(xmlValue, StringHelper.DecimalFormatDot);
                    break;
                case RFCTYPE.BYTE:
                case RFCTYPE.XSTRING:
                    if (string.IsNullOrEmpty(xmlValue))
                        values[index] = new byte[0];
                    else
                        values[index] = Convert.FromBase64String(xmlValue);
                    break;
                case RFCTYPE.CHAR:
                case RFCTYPE.NUM:
                case RFCTYPE.STRING:
                    values[index] = xmlValue;
                    break;
                case RFCTYPE.DATE:
                    {
                        if (xmlValue.Length == 10) // 4-2-4 = 10 in OData/WCF
                        {
                            values[index] = xmlValue
                                .Remove(4, 1) // remove first dash
                                .Remove(6, 1);// remove second dash
                            break;
                        } 
                        
                        values[index] = xmlValue;

                        break;
                    }
                case RFCTYPE.TIME:
                    {
                        if (xmlValue.Length == 8) // 2-2-4 = 8 in OData/WCF
                        {
                            values[index] = xmlValue
                                .Remove(2, 1) // remove first colon
                                .Remove(4, 1);// remove second colon
                            break;
                        }

                        values[index] = xmlValue;
                        break;
                    }

                case RFCTYPE.FLOAT:
                    if (string.IsNullOrEmpty(xmlValue))
                        values[index] = 0.0D;
                    else
                        values[index] = Convert.ToDouble(xmlValue, StringHelper.DecimalFormatDot);
                    break;
                case RFCTYPE.INT:
                    if (string.IsNullOrEmpty(xmlValue))
                        values[index] = 0;
                    else
                        values[index] = Convert.ToInt32(xmlValue, StringHelper.DecimalFormatDot);
                    break;
                case RFCTYPE.INT1:
                    if (string.IsNullOrEmpty(xmlValue))
                        values[index] = (byte)0;
                    else
                        values[index] = Convert.ToByte(xmlValue, StringHelper.DecimalFormatDot);
                    break;
                case RFCTYPE.INT2:
                    if (string.IsNullOrEmpty(xmlValue))
                        values[index] = (short)0;
                    else
                        values[index] = Convert.ToInt16(xmlValue, StringHelper.DecimalFormatDot);
                    break;
                case RFCTYPE.INT8:
                    if (string.IsNullOrEmpty(xmlValue))
                        values[index] = 0L;
                    else
                        values[index] = Convert.ToInt64(xmlValue, StringHelper.DecimalFormatDot);
                    break;
                case RFCTYPE.UTCLONG:
                    if (string.IsNullOrEmpty(xmlValue))
                        values[index] = UtcLong.Undefined;
                    else
                        values[index] = new UtcLong(Int64.Parse(xmlValue, CultureInfo.InvariantCulture));
                    break;
                default:
                    throw new ERPException(string.Format(CultureInfo.InvariantCulture, Messages.Type_0_notsupportedinthiscontext, abapType.ToString()));
            }
        }

        /// <summary>
        /// Convert a RFC field name to a blanket conformant XML name for table and structure data outputs.
        /// </summary>
        /// <param name="name">Original BAPI field name.</param>
        /// <returns>XML-conformant mutation of that name.</returns>
        internal static string GetXmldataName(String name)
        {
            string result = name.Replace("/", "_-");
            if (Regex.IsMatch(result, "^[0-9].*", RegexOptions.Compiled))
                result = "_--3" + result;
            return result;
        }

        #endregion

        #region IRfcSerializable, IXmlValue, IXmlPersist members

        void IRfcSerializable.Write(RfcWriter rfcWriter, int position)
        {
            //Write all structure columns into the buffer
            for (int i = 0, columnCount = columns.Count; columnCount > i; i = checked(i + 1))
            {
                //Pad
                RFCTableColumn column = columns[i];
                int columnOffset = column.Offset;
                if (position < columnOffset)
                {
                    rfcWriter.PadZeroBytes(checked(columnOffset - position));
                    position = columnOffset;
                }

                int columnLength = column.Length;
                try
                {
                    //Serialize
                    var serializeValue = this.values[i] as IRfcSerializable;

                    if (serializeValue == null)
                    {
                        rfcWriter.Write(values[i], columnLength, column.Decimals, column.Type);
                    }
                    else
                    {
                        serializeValue.Write(rfcWriter, position);
                    }
                }
                catch (Exception e)
                {
                    var valueAsString = this.values[i] != null
                        ? this.values[i].ToString()
                        : string.Empty;

                    throw new ERPException("Error while converting value '" + valueAsString + "' of component '" + column.Name + "'", e);
                }

                position = checked(position + columnLength);
            }

            //Pad at the end if we still have some space left
            int totalLength = Length;
            if (position < totalLength)
                rfcWriter.PadZeroBytes(checked(totalLength - position));
        }
        void IRfcSerializable.Write(RfcWriter rfcWriter)
        {
            ((IRfcSerializable)this).Write(rfcWriter, 0);
        }

        void IRfcSerializable.Read(RfcReader rfcReader, int position)
        {
            //Read all structure columns from the buffer
            for (int i = 0, columnCount = columns.Count; columnCount > i; i = checked(i + 1))
            {
                //Skip
                RFCTableColumn column = columns[i];
                int columnOffset = column.Offset;
                if (position < columnOffset)
                {
                    rfcReader.Skip(checked(columnOffset - position));
                    position = columnOffset;
                }

                int columnLength = column.Length;
                try
                {
                    //Deserialize
                    IRfcSerializable serializable = this.values[i] as IRfcSerializable;
                    if (serializable == null)
                        values[i] = rfcReader.Read(columnLength, column.Decimals, column.Type);
                    else
                        serializable.Read(rfcReader, position);
                }
                catch (Exception e)
                {
                    throw new ERPException("Error while converting value of component '" + column.Name + "'", e);
                }

                position = checked(position + columnLength);
            }

            //Skip at the end if we still have some space left
            int totalLength = Length;
            if (position < totalLength)
                rfcReader.Skip(checked(totalLength - position));
        }

        void IRfcSerializable.Read(RfcReader rfcReader)
        {
            ((IRfcSerializable)this).Read(rfcReader, 0);
        }

        void IXmlValue.Write(XmlWriter writer)
        {
            //Write all elements
            for (var i = 0; i < Columns.Count; i = checked(i + 1))
            {
                var column = Columns[i];
                var isNested = column.IsNonStructureLineType;

                //Only output a root node if required
                if (!isNested)
                {
                    writer.WriteStartElement(GetXmldataName(column.Name));
                }

                var columnValue = this[i] as IXmlValue;

                if (columnValue == null)
                    writer.WriteValue(ScalarToXmlValue(i));
                else
                    columnValue.Write(writer);

                if (!isNested)
                {
                    writer.WriteFullEndElement();
                }
            }
        }

        void IXmlValue.Read(SlimXmlReader reader)
        {
            /* ------------------------------------------------------------------------ */
            /* SPECIAL (IDOCLET NESTED) CASE                                            */
            /* ------------------------------------------------------------------------ */
            //This structure is nested into one or more structures or tables without its own name.

            if (columns.Count == 1 && columns[0].IsNonStructureLineType)
            {
                var column = columns[0];

                if (RFCTYPE.ITAB == column.Type)
                {
                    var ct = new RFCTable(column.Name, column.NestedColumns);
                    ((IXmlValue)ct).Read(reader);
                    values[0] = ct;

                    return;
                }

                if (reader.Read() == SlimXmlReadResult.EndTag) //skip /item
                {
                    XmlToScalarValue(0, string.Empty); //empty node case
                    return;
                }

                string xmlValue = reader.BufferToString();

                var abapType = column.Type;
                if (abapType == RFCTYPE.CHAR || abapType == RFCTYPE.NUM || abapType == RFCTYPE.STRING)
                    this[0] = SlimXmlReader.Unescape(xmlValue);
                else
                    XmlToScalarValue(0, xmlValue);

                reader.Read(); // skip /item
                return;
            }

            /* ------------------------------------------------------------------------ */
            /* REGULAR CASE                                                             */
            /* ------------------------------------------------------------------------ */

            //Read all its column elements
            for (var i = 0; i < Columns.Count; i = checked(i + 1))
            {
                if (reader.Read() == SlimXmlReadResult.EndTag) //skip /item (or in special nested case: whatever comes next)
                    return;

                var columnValue = this[i] as IXmlValue;

                if (columnValue == null)
                {
                    if (reader.Read() == SlimXmlReadResult.EndTag) //empty node
                    {
                        XmlToScalarValue(i, string.Empty);
                        continue;
                    }

                    string xmlValue = reader.BufferToString();

                    var abapType = columns[i].Type;
                    if (abapType == RFCTYPE.CHAR || abapType == RFCTYPE.NUM || abapType == RFCTYPE.STRING)
                        this[i] = SlimXmlReader.Unescape(xmlValue);
                    else
                        XmlToScalarValue(i, xmlValue);

                    reader.Read(); //skip /f-node
                }
                else
                {
                    columnValue.Read(reader);
                }
            }

            reader.Read(); // skip /item
        }

        void IXmlPersist.Write(XmlWriter writer)
        {
            writer.WriteStartElement("item");
            for (int i = 0; i < columns.Count; i = checked(i + 1))
            {
                string xmlName = XmlHelper.OriginalNameToXmlName(columns[i].Name);
                writer.WriteStartElement(xmlName);


                var columnValue = this.values[i] as IXmlPersist;

                if (columnValue == null)
                {
                    string xmlValue = XmlHelper.ScalarToXmlPersist(values[i], columns[i].Type);
                    writer.WriteValue(xmlValue);
                }
                else
                {
                    columnValue.Write(writer);
                }

                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        void IXmlPersist.Read(XmlReader reader)
        {
            if (reader.IsStartElement("item"))
            {
                var isItemEmptyElement = reader.IsEmptyElement;
                reader.ReadStartElement("item");

                if (!isItemEmptyElement)
                {
                    while (reader.IsStartElement())
                    {
                        string columnName = XmlHelper.XmlNameToOriginalName(reader.Name);

                        if (reader.IsEmptyElement)
                        {
                            reader.ReadStartElement();
                            continue;
                        }

                        if (columns[columnName].Type == RFCTYPE.STRUCTURE)
                        {
                            reader.ReadStartElement();
                            RFCStructure structure = new RFCStructure(columns[columnName].NestedColumns);
                            ((IXmlPersist)structure).Read(reader);
                            this[columnName] = structure;
                            reader.ReadEndElement();
                            continue;
                        }

                        if (columns[columnName].Type == RFCTYPE.ITAB)
                        {
                            reader.ReadStartElement();
                            RFCTable table = new RFCTable(columnName, columns[columnName].NestedColumns);
                            ((IXmlPersist)table).Read(reader);
                            this[columnName] = table;
                            reader.ReadEndElement();
                            continue;
                        }
                        reader.ReadStartElement();
                        this[columnName] = XmlHelper.XmlPersistToScalar(reader.ReadContentAsString(), columns[columnName].Type);
                        reader.ReadEndElement();
                    }
                    reader.ReadEndElement();
                }
            }
        }
        #endregion //IXmlPersist

        /// <summary>
        /// Copy values that match named from the source structure.
        /// </summary>
        /// <param name="copyFrom">Source structure</param>
        /// <remarks>Recurses on tables and structures.</remarks>
        public void CopyValues(RFCStructure copyFrom)
        {
            for (var i = 0; copyFrom.count > i; i = checked(i + 1))
            {
                var copyFromColumn = copyFrom.columns[i];

                int thisIndex;
                if (!columns.TryGetIndex(copyFromColumn.Name, out thisIndex)) //field and type equivalence must be checked by caller
                    continue;

                switch (copyFromColumn.Type)
                {
                    case RFCTYPE.ITAB:
                        this.ToTable(thisIndex).CopyValues(copyFrom.ToTable(i));
                        break;
                    case RFCTYPE.STRUCTURE:
                        this.ToStructure(thisIndex).CopyValues(copyFrom.ToStructure(i));
                        break;
                    default:
                        this[thisIndex] = copyFrom[i];
                        continue;
                }
            }
        }
    }
}
