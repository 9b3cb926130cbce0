/*
 * RFCTableColumn describes one column of a table layout: its name, RFC type, length, decimals,
 * byte offset and an optional tag. Columns of type STRUCTURE or ITAB can carry their own nested
 * column collection. The column can be written to and read from XML as one element whose
 * attributes hold the scalar settings and whose child holds the nested columns, which lets a full
 * table schema be saved and rebuilt recursively.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Xml;
using Wellano.Common;

namespace ERPConnect
{
    public sealed class RFCTableColumn : IHasName, IXmlPersist
    {
        private string name = string.Empty;
        /// <summary>
        /// Length starts at 1 when the constructor does not supply one.
        /// </summary>
        private int length = 1;
        private int decimals;
        /// <summary>
        /// Byte position within the row; only the internal constructor and the setter assign it, so
        /// it stays 0 otherwise.
        /// </summary>
        private int offset;
        private RFCTYPE type;
        private object tag;
        private RFCTableColumnCollection nestedColumns;
        /// <summary>
        /// Round-tripped through XML; this class only stores the flag and does not act on it.
        /// </summary>
        private bool isNonStructureLineType;

        public RFCTableColumn(string name)
        {
            Name = name;
        }
        public RFCTableColumn(string name, int length, RFCTYPE type)
            : this(name)
        {
            this.length = length;
            this.type = type;
        }
        public RFCTableColumn(string name, int length, int decimals, RFCTYPE type)
            : this(name, length, type)
        {
            this.decimals = decimals;
        }
        internal RFCTableColumn(string name, int length, int decimals, RFCTYPE type, int offset)
            : this(name, length, decimals, type)
        {
            this.offset = offset;
        }

        public string Name
        {
            get { return name; }
            [SuppressMessage("Microsoft.Design", "CA1062:Überprüfen Sie Argumente auf NULL-Verweis", Justification = "Keine Anzeige" )]
            set { name = value == null ? string.Empty : value.ToUpperInvariant().Trim(); }
        }
        public int Length
        {
            get { return length; }
            set { length = value; }
        }
        public int Offset
        {
            get { return offset; }
            set { offset = value; }
        }
        public int Decimals
        {
            get { return decimals; }
            set { decimals = value; }
        }
        public RFCTYPE Type
        {
            get { return type; }
            set { type = value; }
        }

        public object Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        public RFCTableColumnCollection NestedColumns
        {
            get { return nestedColumns; }
            set { nestedColumns = value; }
        }

        public bool IsNonStructureLineType
        {
            get { return isNonStructureLineType; }
            set { isNonStructureLineType = value; }
        }

        void IXmlPersist.Write(XmlWriter xmlWriter)
        {
            string xmlName = XmlHelper.OriginalNameToXmlName(name);

            xmlWriter.WriteStartElement(xmlName);

            xmlWriter.WriteAttributeString("Type", type.ToString());
            xmlWriter.WriteAttributeString("Length", (length.ToString(CultureInfo.InvariantCulture)));
            xmlWriter.WriteAttributeString("Offset", offset.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("Decimals", decimals.ToString(CultureInfo.InvariantCulture));
            // A null tag is written as an empty attribute, and any other tag as its ToString text,
            // so it reads back as a string.
            xmlWriter.WriteAttributeString("Tag", (tag == null) ? string.Empty : tag.ToString());
            xmlWriter.WriteAttributeString("IsNonStructureLineType", isNonStructureLineType.ToString());
            
            ((IXmlPersist)nestedColumns)?.Write(xmlWriter);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Does nothing unless the reader is on a start element. The name is taken from the element
        /// name and is not passed through the Name setter. Missing or empty attributes leave the
        /// current values in place, except Tag, which is always overwritten.
        /// </summary>
        void IXmlPersist.Read(XmlReader reader)
        {
            if (reader.IsStartElement())
            {
                name = (XmlHelper.XmlNameToOriginalName(reader.Name));

                string typeString = reader.GetAttribute("Type");
                if (!string.IsNullOrEmpty(typeString))
                    type = (RFCTYPE)Enum.Parse(typeof(RFCTYPE), typeString);

                string lengthString = reader.GetAttribute("Length");
                if (!string.IsNullOrEmpty(lengthString))
                    length = int.Parse(lengthString, CultureInfo.InvariantCulture);

                string offsetString = reader.GetAttribute("Offset");
                if (!string.IsNullOrEmpty(offsetString))
                    offset = int.Parse(offsetString, CultureInfo.InvariantCulture);

                string decimalString = reader.GetAttribute("Decimals");
                if (!string.IsNullOrEmpty(decimalString))
                    decimals = int.Parse(decimalString, CultureInfo.InvariantCulture);

                tag = reader.GetAttribute("Tag");

                string isNonStructureLineTypeString = reader.GetAttribute("IsNonStructureLineType");
                if (!string.IsNullOrEmpty(isNonStructureLineTypeString))
                    isNonStructureLineType = bool.Parse(isNonStructureLineTypeString);

                // An empty element has no nested content, so it is consumed and reading ends
                // there.
                if (reader.IsEmptyElement)
                {
                    reader.ReadStartElement();
                    return;
                }

                // Only STRUCTURE and ITAB columns read their child content as a nested column
                // collection; any other column skips its children along with the element.
                if (type == RFCTYPE.STRUCTURE || type == RFCTYPE.ITAB)
                {
                    reader.ReadStartElement();
                    RFCTableColumnCollection columns = new RFCTableColumnCollection();
                    ((IXmlPersist)columns).Read(reader);
                    nestedColumns = columns;
                    reader.ReadEndElement();
                }
                else
                    reader.Skip();
            }
        }
    }
}
