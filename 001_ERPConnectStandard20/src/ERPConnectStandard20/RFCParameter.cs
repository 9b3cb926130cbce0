using System;
using System.Text;
using System.Xml;
using System.Globalization;
using System.IO;

using Wellano.Xml;
using Wellano.Common;

namespace ERPConnect
{
	/// <summary>
	/// Ein RFC-Parameter, welcher als Attribute in der RFCFunction verwendet wird.
	/// </summary>
	public sealed class RFCParameter : IHasName, IRfcSerializable, IXmlValue, IXmlPersist
	{
		/// <summary>
		/// This member was intially developed to know whether this parameter was supplied
		/// by the application that is using ERPConnect. 
		/// It then was extended to notify whether this parameter is part of the SAP-RFC-Metadata.
		/// This needs further clarification.
		/// Example: we might create a a function called 'SAPConnection.Function["MyFunctionName"]'.
		/// This could be considered a function that was supplied by the application. But because we have set IsSupplied to false
		/// we will try to retrieve the metadata. When we call for example 'SAPConnection.Function["MyFunctionName"].Execute()'
		/// ERPConnect will try to retrieve the metadata for the RFC 'MyFunctionName' automatically.
		/// </summary>
		public bool IsSupplied
		{
			get;
			set;
		} = true;

		private int				decimals;
		private object			paramValue;
		private string			name = string.Empty;
		private string			ddicFieldType = string.Empty;

		/// <summary>
		/// Constructor for RFCParameter.
		/// </summary>
		public RFCParameter(string name, RFCTYPE type, int length, int decimals, object paramValue)
		{
			Initialize(name, type, length, decimals, paramValue);
		}

		/// <summary>
		/// Constructor for RFCParameter.
		/// </summary>
		public RFCParameter(string name, RFCTYPE type, int length, int decimals)
		{
			Initialize(name, type, length, decimals);
        }

		/// <summary>
		/// Constructor for RFCParameter.
		/// </summary>
		public RFCParameter(string name, RFCTYPE type, int length)
		{
			Initialize(name, type, length);
		}

		/// <summary>
		/// Constructor for RFCParameter.
		/// </summary>
		public RFCParameter(string name, RFCTYPE type)
		{
			Initialize(name, type);
		}

		/// <summary>
		/// Constructor for RFCParameter.
		/// </summary>
		public RFCParameter(string name, RFCTableColumnCollection columns)
		{
			if(columns == null)
				throw new ArgumentNullException("columns");

			this.Name			= name;
			this.Type			= RFCTYPE.STRUCTURE;
			this.Length	    	= columns.RowLength;
			this.decimals		= 0;
			this.ParamValue     = new RFCStructure(columns);
		}



		/// <summary>
		/// The name of this parameter.
		/// </summary>
		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				if(value == null)
					throw new ArgumentNullException("value");

				name = value.Trim().ToUpperInvariant();
			}
		}

		/// <summary>
		/// Value of this parameter.
		/// </summary>
		public object ParamValue
		{
			get
			{
				return paramValue;
			}
			set
			{
				if(value == null)
				{
					throw new ArgumentNullException("value");
				}

				// We need to accept the following type combinations
				// RFCTYPE		.NET-Type
				// =============================
				// INT			Int16, Int32, Int64
				// CHAR			String

				var success = false;

				switch(Type)
				{
					case RFCTYPE.BCD:
						value = Convert.ToDecimal(value, CultureInfo.CurrentCulture);
						success = true;
						break;
					case RFCTYPE.BYTE:
						if (value is byte[])
				{
							success = true;
				}
				else
				{
							value = StringHelper.ParseHexString(value.ToString());
							success = true;
				}
						break;
					case RFCTYPE.CHAR:
					case RFCTYPE.DATE:
					case RFCTYPE.TIME:
					case RFCTYPE.NUM:
					case RFCTYPE.STRING:
						success = value is string;
						break;
					case RFCTYPE.FLOAT:
						value = Convert.ToDouble(value, CultureInfo.CurrentCulture);
						success = true;
						break;
					case RFCTYPE.INT:
						value = Convert.ToInt32(value, CultureInfo.CurrentCulture);
						success = true;
						break;
					case RFCTYPE.INT1:
						value = Convert.ToByte(value, CultureInfo.CurrentCulture);
						success = true;
						break;
					case RFCTYPE.INT2:
						value = Convert.ToInt16(value, CultureInfo.CurrentCulture);
						success = true;
						break;
					case RFCTYPE.INT8:
						value = Convert.ToInt64(value, CultureInfo.CurrentCulture);
						success = true;
						break;
					case RFCTYPE.ITAB:
						success = value is RFCTable;
						break;
					case RFCTYPE.STRUCTURE:
						success = value is RFCStructure;
						break;
					case RFCTYPE.XSTRING:
						success = value is byte[];
						break;
					case RFCTYPE.DECF16:
					case RFCTYPE.DECF34:
						success = value is byte[];
						break;
					case RFCTYPE.UTCLONG:
						success = value is UtcLong;

						break;
				}

				if (success)
				{
					this.paramValue = value;
					IsSupplied = true;
					return;
				}

				throw new ERPException(string.Format(CultureInfo.InvariantCulture, Messages.Pleasedonotassignavalueoftype_0_toaRFCparameteroftype_1, value.GetType(), Type));
			}
		}

		/// <summary>
		/// Decimals of this parameter (only for BCD parameters).
		/// </summary>
		public int Decimals
		{
			get
			{
				return decimals;
			}
			set
			{
				if(value < 0)
					throw new ArgumentOutOfRangeException("value", "value must not be negative");

				decimals = value;
			}
		}

		/// <summary>
		/// Length of this parameter.
		/// </summary>
		public int Length
		{
			get;
			set;
		}

		/// <summary>
		/// DDIC FieldName.
		/// </summary>
		public string DDICFieldType
		{
			get
			{
				return ddicFieldType;
			}
			set
			{
				if(value == null)
					throw new ArgumentNullException("value");

				ddicFieldType = value.ToUpperInvariant().Trim();
			}
		}
		
		/// <summary>
		/// RFCTyp dieses Parameters
		/// </summary>
		public RFCTYPE Type
		{
			get;set;
		}

		/// <summary>
		/// The Tag list
		/// </summary>
		/// <remarks>
		/// With this object you are able to append additional informations to this column.
		/// </remarks>
		public object Tag
		{
			get;set;
		}

		void Initialize(string initialName, RFCTYPE initialType)
		{
			switch(initialType)
			{
				case RFCTYPE.INT:
					Initialize(initialName, initialType, 4);
					break;
				case RFCTYPE.FLOAT:
					Initialize(initialName, initialType, 8, 16);
					break;
				case RFCTYPE.INT2:
					Initialize(initialName, initialType, 2);
					break;
				case RFCTYPE.INT1:
					Initialize(initialName, initialType, 1);
					break;
				case RFCTYPE.INT8:
				case RFCTYPE.UTCLONG:
					Initialize(initialName, initialType, 8);
					break;
				case RFCTYPE.DECF16:
					Initialize(initialName, initialType, 8);
					break;
				case RFCTYPE.DECF34:
					Initialize(initialName, initialType, 16);
					break;
				default:
					Initialize(initialName, initialType, 1);
					break;
			}
		}

		void Initialize(string initialName, RFCTYPE initialType, int initialLength)
		{
			Initialize(initialName, initialType, initialLength, 0);
		}
        
		void Initialize(string initialName, RFCTYPE initialType, int initialLength, int initialDecimals)
		{
			switch(initialType)
			{
				case RFCTYPE.CHAR:
				case RFCTYPE.NUM:
				case RFCTYPE.STRING:
					Initialize(initialName, initialType, initialLength, initialDecimals, string.Empty);
					break;
				case RFCTYPE.DATE:
					Initialize(initialName, initialType, initialLength, initialDecimals, "00000000");
					break;
				case RFCTYPE.TIME:
					Initialize(initialName, initialType, initialLength, initialDecimals, "000000");
					break;
				case RFCTYPE.BCD:
					Initialize(initialName, initialType, initialLength, initialDecimals, decimal.Zero);
					break;
				case RFCTYPE.INT:
					Initialize(initialName, initialType, initialLength, initialDecimals, 0);
					break;
				case RFCTYPE.FLOAT:
					Initialize(initialName, initialType, initialLength, initialDecimals, 0.00);
					break;
				case RFCTYPE.BYTE:
					Initialize(initialName, initialType, initialLength, initialDecimals, new byte[initialLength]);
					break;
				case RFCTYPE.STRUCTURE:
					Initialize(initialName, initialType, initialLength, initialDecimals, new RFCStructure());
					break;
				case RFCTYPE.ITAB:
					Initialize(initialName, initialType, initialLength, initialDecimals, new RFCTable());
					break;
				case RFCTYPE.XSTRING:
					Initialize(initialName, initialType, initialLength, initialDecimals, new byte[0]);
					break;
				case RFCTYPE.INT2:
					Initialize(initialName, initialType, initialLength, initialDecimals, (short)0);
					break;
				case RFCTYPE.INT1:
					Initialize(initialName, initialType, initialLength, initialDecimals, (byte)0);
					break;
				case RFCTYPE.INT8:
					Initialize(initialName, initialType, initialLength, initialDecimals, (long)0);
					break;
				case RFCTYPE.UTCLONG:
					Initialize(initialName, initialType, initialLength, initialDecimals, UtcLong.Undefined);
					break;
				case RFCTYPE.DECF16:
				case RFCTYPE.DECF34:
					Name = initialName;
					Type = initialType;
					Length = initialLength;
					Decimals = initialDecimals;
					SetValueInternal(new byte[initialLength]);
					break;
				default:
					Initialize(initialName, initialType, initialLength, initialDecimals, string.Empty);
					break;
			}
		}

		void Initialize(string initialName,
			RFCTYPE initialType,
			int initialLength,
			int initialDecimals,
			object initialParamValue)
		{
			Name = initialName;
			Type = initialType;
			Length = initialLength;
			Decimals = initialDecimals;
			ParamValue = initialParamValue;
		}

		internal static RFCParameter CreateFromDataDictionary(RFCStructure rfcFunInt, R3Connection r3Connection)
		{
			var paramName = (string)rfcFunInt["PARAMETER"];
			var paramType = RFCTableColumnCollection.ExidToRfcType((string)rfcFunInt["EXID"]);
			var paramLength = (int)rfcFunInt["INTLENGTH"];

			// Für STRING und XSTRING wird die Länge immer auf 1000 gesetzt.
			if (paramType == RFCTYPE.STRING || paramType == RFCTYPE.XSTRING)
			{
				paramLength = 1000;
			}

			var useUnicode = r3Connection.SAPEncodingInfo.TwoBytesPerCharacter;

			if (paramLength == 0)
			{
				if(paramType == RFCTYPE.CHAR || paramType == RFCTYPE.NUM)
				{
					// Character fields without length may be used in includes
					paramLength = (useUnicode ? 2 : 1);
				}
				else if(paramType == RFCTYPE.STRUCTURE)
				{
					// If no maximum length is defined for a structure it must be an
					// internal table (in SAP terminology).
					paramType = RFCTYPE.ITAB;
				}
			}
			var structureName = (string)rfcFunInt["TABNAME"];
			if(string.IsNullOrEmpty(structureName) && paramType == RFCTYPE.STRUCTURE)
			{
				// A structure without a structure name, is handled as CHAR in SAP (1 Byte)
				paramType = RFCTYPE.CHAR;
				paramLength = (useUnicode ? 2 : 1);
			}

			var paramDecimals = (int)rfcFunInt["DECIMALS"];

			var param = new RFCParameter(paramName, paramType, paramLength, paramDecimals);

			param.DDICFieldType = (string)rfcFunInt["FIELDNAME"];
			if(paramType == RFCTYPE.STRUCTURE || paramType == RFCTYPE.ITAB)
			{
                    param.RetrieveColumnsByStructure(r3Connection, structureName);
			}
			
			return param;
		}

		/// <summary>
		/// If this parameter points to an internal table or a structure,
		/// these RFCTableColumns will return all information about the
		/// columns of the structure.
		/// </summary>
		public void RetrieveColumnsByStructure(R3Connection connection, string structureName)
		{
			var columns = RFCTableColumnCollection.Retrieve(structureName, connection); // May throw RFCException

			switch (Type)
			{
				case RFCTYPE.ITAB:
					paramValue = new RFCTable(name, columns);
						break;
				case RFCTYPE.STRUCTURE:
					paramValue = new RFCStructure(columns);
						break;
				default:
				throw new NotSupportedException(Messages.Cantretrievestructureinfoforascalarparameter);
			}

			if (Length == 0)
			{
				// If parameter is a structure, a suitable length must be specified. 
				// Otherwise the function call error output of a SAP system can contain exceptions about missing imports etc.
				Length = columns.RowLength;
			}
		}

		/// <summary>
		/// (Hinweis: bitte Length Property verwenden) <br/> <br/>
		///  Gibt die Gesamtlänge des Parameters zurück.
		/// </summary>
		/// <returns>Gesamtlänge des Parameters</returns>
		[Obsolete("Please use Length instead")]
		public int GetLength()
		{
			if (Type == RFCTYPE.STRUCTURE && Length == 0)
			{
				return ToStructure().Length;
			}
			return Length;
		}

		/// <summary>
		/// Wirft die Resultate der RFC-Funktion rein.
		/// </summary>
		public void SetValueInternal(object value)
		{
			this.paramValue = value;
		}

		// Set Length and RowLength on RFCTable for BAPIs with empty 'description lengths'-info on EXPIMP parameters
		internal void Align(bool isUnicode)
		{
			if (Length > 0) 
				return;

			switch (Type)
			{
				case RFCTYPE.STRUCTURE:
					var rfcStructure = (RFCStructure)paramValue;
					rfcStructure.Columns.Align(isUnicode);
					Length = rfcStructure.Length;
					break;
				case RFCTYPE.ITAB:
					var rfcTable = (RFCTable)paramValue;
					rfcTable.Columns.Align(isUnicode);
					Length = rfcTable.Columns.RowLength;
					break;
			}
		}

        /// <param name="rfcWriter"></param>
		void IRfcSerializable.Write(RfcWriter rfcWriter)
		{
			try
			{
				var paramValue = ParamValue;
				if (paramValue is IRfcSerializable rfcSerializable)
				{
					rfcSerializable.Write(rfcWriter);
				}
				else
				{
					rfcWriter.Write(paramValue, Length, Decimals, Type);	
				}
			}
			catch (Exception ex)
			{
				throw new ERPException("Error while converting value '" + ParamValue + "' of parameter '" + Name + "'", ex);
			}
		}

        /// <param name="rfcWriter"></param>
        /// <param name="position"></param>
		void IRfcSerializable.Write(RfcWriter rfcWriter, int position)
		{
			throw new NotImplementedException();
		}

        /// <param name="rfcReader"></param>
		void IRfcSerializable.Read(RfcReader rfcReader)
		{
			try
			{
				if (ParamValue is IRfcSerializable rfcSerializable)
				{
					rfcSerializable.Read(rfcReader);
				}
				else
				{
					ParamValue = rfcReader.Read(Length, Decimals, Type);
				}
			}
			catch (Exception ex)
			{
				throw new ERPException("Error while converting value of parameter '" + Name + "'", ex);
			}
		}

        /// <param name="rfcReader"></param>
        /// <param name="position"></param>
		void IRfcSerializable.Read(RfcReader rfcReader, int position)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Returns true if this parameter is a structure.
		/// </summary>
		public bool IsStructure()
		{
			return Type == RFCTYPE.STRUCTURE;
		}

		/// <summary>
		/// Returns true if this parameter is a table.
		/// </summary>
		public bool IsTable()
		{
			return Type == RFCTYPE.ITAB;
		}

		public override string ToString()
		{
			return paramValue.ToString();
		}

		public byte[] ToBytes()
		{
			return (byte[])paramValue;
		}

		public int ToInt32()
		{
			return Convert.ToInt32(paramValue, CultureInfo.InvariantCulture);
		}

		public double ToDouble()
		{
			return Convert.ToDouble(paramValue, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Creates an RFCStructure based on this RFCParameter. The type of the RFCParameter has to be RFCTYPE.STRUCTURE.
		/// </summary>
		public RFCStructure ToStructure()
		{
			return (RFCStructure)paramValue;
		}

		/// <summary>
		/// Creates an RFCTable based on this RFCParameter. The type of the RFCParameter has to be RFCTYPE.ITAB.
		/// </summary>
		public RFCTable ToTable()
		{
			return (RFCTable)paramValue;
		}

		#region Xmldata

		static readonly XmlWriterSettings xmldataSettings = new XmlWriterSettings { Encoding = Wellano.Common.Encoding.Utf8NoPreamble.Instance, OmitXmlDeclaration = true };

		internal void ToXmldata(Stream stream)
		{
			using (var xmlWriter = XmlWriter.Create(stream, xmldataSettings))
			{
				(this as IXmlValue).Write(xmlWriter);
			}
		}

		internal void ReadXmldata(Stream stream)
		{
			using (var streamReader = new StreamReader(stream, Wellano.Common.Encoding.Utf8NoPreamble.Instance))
			{
				var reader = new SlimXmlReader(streamReader);
				(this as IXmlValue).Read(reader);
			}
		}

		void IXmlValue.Write(XmlWriter writer)
		{
			writer.WriteStartElement(RFCStructure.GetXmldataName(name));

			var xmlValue = paramValue as IXmlValue;
			if (xmlValue != null)
				xmlValue.Write(writer);

			writer.WriteFullEndElement();
		}

		void IXmlValue.Read(SlimXmlReader reader)
		{
			var xmlValue = paramValue as IXmlValue;
			if (xmlValue == null)
			{
				// scalar parameter
				reader.Skip();
			}
			else
			{
				reader.Read();
				xmlValue.Read(reader);
			}
		}

		#endregion 

		#region XmlPersist

		void IXmlPersist.Write(XmlWriter writer)
		{
			var xmlName = XmlHelper.OriginalNameToXmlName(name);

			writer.WriteStartElement(xmlName);
			writer.WriteAttributeString("Type", Type.ToString());
			writer.WriteAttributeString("Length", Length.ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("Tag", Tag == null ? string.Empty : Tag.ToString());
			writer.WriteAttributeString("Decimals", decimals.ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("IsSupplied", IsSupplied.ToString());

			var xmlPersist = paramValue as IXmlPersist;
			if (xmlPersist == null)
			{
				var value = XmlHelper.ScalarToXmlPersist(paramValue, Type);
				writer.WriteValue(value);
			}
			else
			{
				if (this.IsStructure())
				{
					((IXmlPersist)this.ToStructure().Columns).Write(writer);
				}
				else if (this.IsTable())
				{
					((IXmlPersist)this.ToTable().Columns).Write(writer);
				}
				xmlPersist.Write(writer);
			}

			writer.WriteEndElement();
		}

		void IXmlPersist.Read(XmlReader reader)
		{
			if (reader.IsStartElement())
			{
				Name = XmlHelper.XmlNameToOriginalName(reader.Name);

				var type = reader.GetAttribute("Type");
				if (!string.IsNullOrEmpty(type))
					Type = (RFCTYPE)Enum.Parse(typeof(RFCTYPE), type);

				var length = reader.GetAttribute("Length");
				if (!string.IsNullOrEmpty(length))
					Length = Int32.Parse(length, CultureInfo.InvariantCulture);

				Tag = reader.GetAttribute("Tag");

				var decimals = reader.GetAttribute("Decimals");
				if (!string.IsNullOrEmpty(decimals))
					this.decimals = Int32.Parse(decimals, CultureInfo.InvariantCulture);

				var supplied = reader.GetAttribute("IsSupplied");
				if (!string.IsNullOrEmpty(supplied))
					IsSupplied = Boolean.Parse(supplied);

				if (reader.IsEmptyElement)
				{
					reader.ReadStartElement();
				}
				else
				{
					reader.ReadStartElement();

					if (reader.HasValue)
				{
						paramValue = XmlHelper.XmlPersistToScalar(reader.ReadContentAsString(), Type);
					reader.ReadEndElement();
				}
					else if (reader.IsStartElement("Structure"))
				{
						var columns = new RFCTableColumnCollection();
					((IXmlPersist)columns).Read(reader);

						if (this.IsStructure())
					{
							var row = new RFCStructure(columns);
						if (reader.IsStartElement("item"))
							((IXmlPersist)row).Read(reader);
							paramValue = row;
						}
						else if (this.IsTable())
					{
							RFCTable table = new RFCTable(this.name, columns);
						if (reader.IsStartElement("item"))
							((IXmlPersist)table).Read(reader);

							paramValue = table;
						}
					reader.ReadEndElement();
				}
				else
				{
						paramValue = XmlHelper.XmlPersistToScalar(null, Type);
					reader.Skip();
				}
			}
		}
		}

		#endregion
	}
}
