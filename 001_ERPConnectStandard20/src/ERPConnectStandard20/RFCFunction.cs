using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;

using Wellano.Common;

namespace ERPConnect
{
	/// <summary>
	/// A call of a remote-enabled function module: fill <see cref="Exports"/> (and <see cref="Tables"/>),
	/// call <see cref="Execute"/>, read <see cref="Imports"/> (and <see cref="Tables"/>).
	/// </summary>
	public class RFCFunction : IHasName, IXmlPersist, IRFCFunction
	{
		/// <summary>
		/// Creates an empty function; set <see cref="Connection"/> before <see cref="Execute"/>.
		/// </summary>
		/// <param name="name">The function module's name.</param>
		public RFCFunction(string name)
		{
			Name = name;
		}

		/// <summary>
		/// Creates an empty function for a connection; its parameters are added by hand.
		/// </summary>
		public RFCFunction(R3Connection connection, string name) : this(name)
		{
			Connection = connection;
		}

		private string name = string.Empty;

		/// <summary>
		/// The function module's name (upper case).
		/// </summary>
		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = StringHelper.ToUpperTrimNull(value) ?? string.Empty;
			}
		}

		/// <summary>
		/// The connection the function is executed on.
		/// </summary>
		public R3Connection Connection { get; set; }

		/// <summary>
		/// The parameters SAP sends back (the function module's EXPORTING parameters).
		/// </summary>
		public RFCParameterCollection Imports { get; } = new RFCParameterCollection();

		/// <summary>
		/// The parameters sent to SAP (the function module's IMPORTING parameters).
		/// </summary>
		public RFCParameterCollection Exports { get; } = new RFCParameterCollection();

		/// <summary>
		/// The tables, sent to SAP and received back.
		/// </summary>
		public RFCTableCollection Tables { get; } = new RFCTableCollection();

		/// <summary>
		/// Reads the interface of a function module from the SAP system (RFC_GET_FUNCTION_INTERFACE)
		/// and creates the function with all its parameters and tables.
		/// </summary>
		public static RFCFunction CreateFromDataDictionary(R3Connection connection, string name)
		{
			if (connection == null)
				throw new ArgumentNullException(nameof(connection));

			var result = new RFCFunction(connection, name);
			connection.LockCache();
			try
			{
				if (connection.TryLoadFromCache(result))
				{
					result.Connection = connection;
					return result;
				}

				var getInterface = NewGetFunctionInterface(connection, result.Name);
				getInterface.Execute();

				foreach (RFCStructure row in getInterface.Tables["PARAMS"].Rows)
				{
					switch (((string)row["PARAMCLASS"]).Trim())
					{
						case "I":
							result.Exports.Add(RFCParameter.CreateFromDataDictionary(row, connection));
							break;
						case "E":
							result.Imports.Add(RFCParameter.CreateFromDataDictionary(row, connection));
							break;
						case "T":
							result.Tables.Add(RFCTable.CreateFromDataDictionary(row, connection));
							break;
					}
				}

				connection.SaveToCache(result);
				return result;
			}
			finally
			{
				connection.UnlockCache();
			}
		}

		/// <summary>
		/// RFC_GET_FUNCTION_INTERFACE with its table PARAMS (structure RFC_FUNINT).
		/// </summary>
		private static RFCFunction NewGetFunctionInterface(R3Connection connection, string functionName)
		{
			bool isUnicode = connection.IsUnicode;
			int factor = isUnicode ? 2 : 1;
			var result = new RFCFunction(connection, "RFC_GET_FUNCTION_INTERFACE");
			result.Exports.Add("FUNCNAME", RFCTYPE.CHAR, 30 * factor).ParamValue = functionName;
			var funint = new RFCTableColumnCollection
			{
				{ "PARAMCLASS", 1 * factor, RFCTYPE.CHAR },
				{ "PARAMETER", 30 * factor, RFCTYPE.CHAR },
				{ "TABNAME", 30 * factor, RFCTYPE.CHAR },
				{ "FIELDNAME", 30 * factor, RFCTYPE.CHAR },
				{ "EXID", 1 * factor, RFCTYPE.CHAR },
				{ "POSITION", 4, RFCTYPE.INT },
				{ "OFFSET", 4, RFCTYPE.INT },
				{ "INTLENGTH", 4, RFCTYPE.INT },
				{ "DECIMALS", 4, RFCTYPE.INT },
				{ "DEFAULT", 21 * factor, RFCTYPE.CHAR },
				{ "PARAMTEXT", 79 * factor, RFCTYPE.CHAR },
				{ "OPTIONAL", 1 * factor, RFCTYPE.CHAR },
			};
			funint.Align(isUnicode);
			result.Tables.Add(new RFCTable("PARAMS", funint));
			return result;
		}

		/// <summary>
		/// Calls the function module on <see cref="Connection"/>.
		/// </summary>
		public void Execute()
		{
			var connection = Connection;
			if (connection == null)
				throw new ERPException(Messages.NoConnectionAssigned);
			if (!connection.IsOpen || connection.implementation == null)
				throw new InvalidOperationException("connection is closed");

			var multithreading = connection.MultithreadingEnvironment;
			if (multithreading)
				Monitor.Enter(connection.connectionLock);
			try
			{
				bool isUnicode = connection.IsUnicode;
				Exports.Align(isUnicode);
				Imports.Align(isUnicode);
				Tables.Align(isUnicode);
				WriteLog(connection, "e");
				connection.implementation.Execute(this);
				WriteLog(connection, "i");
			}
			finally
			{
				if (multithreading)
					Monitor.Exit(connection.connectionLock);
			}
		}

		/// <summary>
		/// Saves the function as XML into the connection's log directory if logging is on.
		/// </summary>
		private void WriteLog(R3Connection connection, string suffix)
		{
			string logDir = connection.LogDir;
			if (!connection.Logging || string.IsNullOrEmpty(logDir))
				return;
			SaveToXML(Path.Combine(logDir, Global.GetLogPrefix() + "_" + Name.Replace("/", "_") + "_" + suffix + ".xml"));
		}

		void IXmlPersist.Write(XmlWriter writer)
		{
			writer.WriteStartElement("RfcFunction");
			writer.WriteAttributeString("Name", Name);

			writer.WriteStartElement("Imports");
			((IXmlPersist)Imports).Write(writer);
			writer.WriteEndElement();

			writer.WriteStartElement("Exports");
			((IXmlPersist)Exports).Write(writer);
			writer.WriteEndElement();

			writer.WriteStartElement("Tables");
			((IXmlPersist)Tables).Write(writer);
			writer.WriteEndElement();

			writer.WriteEndElement();
		}

		void IXmlPersist.Read(XmlReader reader)
		{
			Imports.Clear();
			Exports.Clear();
			Tables.Clear();

			if (!reader.IsStartElement("RfcFunction"))
				throw new ERPException(Messages.NoRfcFunctionnodefound);
			Name = reader.GetAttribute("Name") ?? string.Empty;
			if (reader.IsEmptyElement)
			{
				reader.ReadStartElement();
				return;
			}
			reader.ReadStartElement();

			while (reader.IsStartElement())
			{
				if (reader.IsEmptyElement)
				{
					reader.ReadStartElement();
					continue;
				}
				switch (reader.Name)
				{
					case "Imports":
						reader.ReadStartElement();
						((IXmlPersist)Imports).Read(reader);
						reader.ReadEndElement();
						break;
					case "Exports":
						reader.ReadStartElement();
						((IXmlPersist)Exports).Read(reader);
						reader.ReadEndElement();
						break;
					case "Tables":
						reader.ReadStartElement();
						((IXmlPersist)Tables).Read(reader);
						reader.ReadEndElement();
						break;
					default:
						reader.Skip();
						break;
				}
			}
			reader.ReadEndElement();
		}

		/// <summary>
		/// Writes the function (definition and values) to an XML file.
		/// </summary>
		public void SaveToXML(string path)
		{
			using (XmlWriter writer = XmlWriter.Create(path, XmlHelper.writerSettings))
			{
				((IXmlPersist)this).Write(writer);
			}
		}

		/// <summary>
		/// Writes the function (definition and values) to an XML string.
		/// </summary>
		public string SaveToXML()
		{
			var builder = new StringBuilder(8192);
			using (XmlWriter writer = XmlWriter.Create(builder, XmlHelper.writerSettings))
			{
				((IXmlPersist)this).Write(writer);
			}
			return builder.ToString();
		}

		/// <summary>
		/// Reads the function from an XML file.
		/// </summary>
		public void LoadFromXML(string path)
		{
			using (XmlReader reader = XmlReader.Create(path, XmlHelper.readerSettings))
			{
				((IXmlPersist)this).Read(reader);
			}
		}

		/// <summary>
		/// Reads the function from an XML string.
		/// </summary>
		public void LoadFromXMLString(string xml)
		{
			using (var stringReader = new StringReader(xml))
			using (XmlReader reader = XmlReader.Create(stringReader, XmlHelper.readerSettings))
			{
				((IXmlPersist)this).Read(reader);
			}
		}
	}
}
