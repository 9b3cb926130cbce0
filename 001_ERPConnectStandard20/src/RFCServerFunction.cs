using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

using Wellano.Common;

using ERPConnect.Classic;
using ERPConnect.NW;

namespace ERPConnect
{
	/// <summary>
	/// Represents a server function.
	/// </summary>
	public sealed class RFCServerFunction : IHasName, IXmlPersist, IRFCFunction
	{
		/// <summary>
		/// Creates a new instance of this class.
		/// </summary>
		/// <param name="functionName">The RFC name of this function.</param>
		public RFCServerFunction(string functionName)
		{
			FunctionName = functionName;
		}

		private string functionName;

		/// <summary>
		/// This function's RFC name.
		/// </summary>
		/// <remarks>
		/// The remote function module's name is treated internally
		/// as upper-case.
		/// </remarks>
		public string FunctionName
		{
			get
			{
				return functionName;
			}
			set
			{
				// Every name, including the one passed to the constructor and the one set through
				// IHasName.Name, goes through this normalization. A name given in lower case is
				// stored and compared in upper case.
				functionName = StringHelper.ToUpperTrimNull(value);
			}
		}

		string IHasName.Name
		{
			get
			{
				return FunctionName;
			}
			set
			{
				// Going through FunctionName keeps the upper-case normalization for names set via
				// the interface.
				FunctionName = value;
			}
		}

		private bool useTRFC;

		/// <summary>
		/// Gets or sets a value indicating whether the transactions are routed over transactional RFC (tRFC).
		/// </summary>
		/// <value>
		/// <c>true</c> to route the transactions over tRFC; otherwise, <c>false</c>.
		/// </value>
		public bool UseTRFC
		{
			get
			{
				return useTRFC;
			}
			set
			{
				useTRFC = value;
			}
		}

		private readonly RFCParameterCollection imports = new RFCParameterCollection();

		/// <summary>
		/// Gets the list of import parameters, i.e. the parameters the SAP system passes to this server.
		/// </summary>
		/// <value>
		/// The imports collection.
		/// </value>
		/// <remarks>
		/// This collection is always sequential.
		/// </remarks>
		public RFCParameterCollection Imports
		{
			get
			{
				return imports;
			}
		}

		private readonly RFCParameterCollection exports = new RFCParameterCollection();

		/// <summary>
		/// Gets the list of export parameters, i.e. the parameters this function sends back to SAP.
		/// </summary>
		/// <value>
		/// The exports collection.
		/// </value>
		/// <remarks>
		/// This collection is always sequential.
		/// </remarks>
		public RFCParameterCollection Exports
		{
			get
			{
				return exports;
			}
		}

		private readonly RFCTableCollection tables = new RFCTableCollection();

		/// <summary>
		/// The SAP tables associated to this function.
		/// </summary>
		/// <value>
		/// The table collection.
		/// </value>
		public RFCTableCollection Tables
		{
			get
			{
				return tables;
			}
		}

		internal static RFCServerFunction CreateIdocInboundAsynchronous(bool isUnicode)
		{
			RFCServerFunction result = new RFCServerFunction("IDOC_INBOUND_ASYNCHRONOUS");

			RFCTable control = result.Tables.Add("IDOC_CONTROL_REC_40");
			// Each column length is the non-Unicode length doubled when isUnicode is set, e.g.
			// DOCNUM is 16 non-Unicode and 32 Unicode. Columns are added in the order the rows are
			// laid out, so inserting, dropping or reordering a line here shifts every later field.
			control.Columns.Add("TABNAM", isUnicode ? 20 : 10, 0, RFCTYPE.CHAR);
			control.Columns.Add("MANDT", isUnicode ? 6 : 3, 0, RFCTYPE.CHAR);
			control.Columns.Add("DOCNUM", isUnicode ? 32 : 16, 0, RFCTYPE.CHAR);
			control.Columns.Add("DOCREL", isUnicode ? 8 : 4, 0, RFCTYPE.CHAR);
			control.Columns.Add("STATUS", isUnicode ? 4 : 2, 0, RFCTYPE.CHAR);
			control.Columns.Add("DIRECT", isUnicode ? 2 : 1, 0, RFCTYPE.CHAR);
			control.Columns.Add("OUTMOD", isUnicode ? 2 : 1, 0, RFCTYPE.CHAR);
			control.Columns.Add("EXPRSS", isUnicode ? 2 : 1, 0, RFCTYPE.CHAR);
			control.Columns.Add("TEST", isUnicode ? 2 : 1, 0, RFCTYPE.CHAR);
			control.Columns.Add("IDOCTYP", isUnicode ? 60 : 30, 0, RFCTYPE.CHAR);
			control.Columns.Add("CIMTYP", isUnicode ? 60 : 30, 0, RFCTYPE.CHAR);
			control.Columns.Add("MESTYP", isUnicode ? 60 : 30, 0, RFCTYPE.CHAR);
			control.Columns.Add("MESCOD", isUnicode ? 6 : 3, 0, RFCTYPE.CHAR);
			control.Columns.Add("MESFCT", isUnicode ? 6 : 3, 0, RFCTYPE.CHAR);
			control.Columns.Add("STD", isUnicode ? 2 : 1, 0, RFCTYPE.CHAR);
			control.Columns.Add("STDVRS", isUnicode ? 12 : 6, 0, RFCTYPE.CHAR);
			control.Columns.Add("STDMES", isUnicode ? 12 : 6, 0, RFCTYPE.CHAR);
			control.Columns.Add("SNDPOR", isUnicode ? 20 : 10, 0, RFCTYPE.CHAR);
			control.Columns.Add("SNDPRT", isUnicode ? 4 : 2, 0, RFCTYPE.CHAR);
			control.Columns.Add("SNDPFC", isUnicode ? 4 : 2, 0, RFCTYPE.CHAR);
			control.Columns.Add("SNDPRN", isUnicode ? 20 : 10, 0, RFCTYPE.CHAR);
			control.Columns.Add("SNDSAD", isUnicode ? 42 : 21, 0, RFCTYPE.CHAR);
			control.Columns.Add("SNDLAD", isUnicode ? 140 : 70, 0, RFCTYPE.CHAR);
			control.Columns.Add("RCVPOR", isUnicode ? 20 : 10, 0, RFCTYPE.CHAR);
			control.Columns.Add("RCVPRT", isUnicode ? 4 : 2, 0, RFCTYPE.CHAR);
			control.Columns.Add("RCVPFC", isUnicode ? 4 : 2, 0, RFCTYPE.CHAR);
			control.Columns.Add("RCVPRN", isUnicode ? 20 : 10, 0, RFCTYPE.CHAR);
			control.Columns.Add("RCVSAD", isUnicode ? 42 : 21, 0, RFCTYPE.CHAR);
			control.Columns.Add("RCVLAD", isUnicode ? 140 : 70, 0, RFCTYPE.CHAR);
			control.Columns.Add("CREDAT", isUnicode ? 16 : 8, 0, RFCTYPE.DATE);
			control.Columns.Add("CRETIM", isUnicode ? 12 : 6, 0, RFCTYPE.TIME);
			control.Columns.Add("REFINT", isUnicode ? 28 : 14, 0, RFCTYPE.CHAR);
			control.Columns.Add("REFGRP", isUnicode ? 28 : 14, 0, RFCTYPE.CHAR);
			control.Columns.Add("REFMES", isUnicode ? 28 : 14, 0, RFCTYPE.CHAR);
			control.Columns.Add("ARCKEY", isUnicode ? 140 : 70, 0, RFCTYPE.CHAR);
			control.Columns.Add("SERIAL", isUnicode ? 40 : 20, 0, RFCTYPE.CHAR);

			RFCTable data = result.Tables.Add("IDOC_DATA_REC_40");
			data.Columns.Add("SEGNAM", isUnicode ? 60 : 30, 0, RFCTYPE.CHAR);
			data.Columns.Add("MANDT", isUnicode ? 6 : 3, 0, RFCTYPE.CHAR);
			data.Columns.Add("DOCNUM", isUnicode ? 32 : 16, 0, RFCTYPE.CHAR);
			data.Columns.Add("SEGNUM", isUnicode ? 12 : 6, 0, RFCTYPE.CHAR);
			data.Columns.Add("PSGNUM", isUnicode ? 12 : 6, 0, RFCTYPE.NUM);
			data.Columns.Add("HLEVEL", isUnicode ? 4 : 2, 0, RFCTYPE.CHAR);
			// SDATA carries the segment payload: 1000 non-Unicode, 2000 Unicode.
			data.Columns.Add("SDATA", isUnicode ? 2000 : 1000, 0, RFCTYPE.CHAR);

			// Only the asynchronous IDoc inbound function is routed over tRFC; the
			// INBOUND_IDOC_PROCESS factory below leaves UseTRFC at its default of false.
			result.UseTRFC = true;

			return result;
		}


		internal static RFCServerFunction CreateInboundIdocProcess(bool isUnicode)
		{
			RFCServerFunction result = new RFCServerFunction("INBOUND_IDOC_PROCESS");

			// This layout is not interchangeable with the one in CreateIdocInboundAsynchronous.
			// The column order differs, DOCTYP is present, and MESTYP, IDOCTYP and CIMTYP are 6, 8
			// and 8 non-Unicode instead of 30 each.
			RFCTable control = result.Tables.Add("IDOC_CONTROL");
			control.Columns.Add("TABNAM", isUnicode ? 20 : 10, 0, RFCTYPE.CHAR);
			control.Columns.Add("MANDT", isUnicode ? 6 : 3, 0, RFCTYPE.CHAR);
			control.Columns.Add("DOCNUM", isUnicode ? 32 : 16, 0, RFCTYPE.CHAR);
			control.Columns.Add("DOCREL", isUnicode ? 8 : 4, 0, RFCTYPE.CHAR);
			control.Columns.Add("STATUS", isUnicode ? 4 : 2, 0, RFCTYPE.CHAR);
			control.Columns.Add("DOCTYP", isUnicode ? 16 : 8, 0, RFCTYPE.CHAR);
			control.Columns.Add("DIRECT", isUnicode ? 2 : 1, 0, RFCTYPE.CHAR);
			control.Columns.Add("RCVPOR", isUnicode ? 20 : 10, 0, RFCTYPE.CHAR);
			control.Columns.Add("RCVPRT", isUnicode ? 4 : 2, 0, RFCTYPE.CHAR);
			control.Columns.Add("RCVPRN", isUnicode ? 20 : 10, 0, RFCTYPE.CHAR);
			control.Columns.Add("RCVSAD", isUnicode ? 42 : 21, 0, RFCTYPE.CHAR);
			control.Columns.Add("RCVLAD", isUnicode ? 140 : 70, 0, RFCTYPE.CHAR);
			control.Columns.Add("STD", isUnicode ? 2 : 1, 0, RFCTYPE.CHAR);
			control.Columns.Add("STDVRS", isUnicode ? 12 : 6, 0, RFCTYPE.CHAR);
			control.Columns.Add("STDMES", isUnicode ? 12 : 6, 0, RFCTYPE.CHAR);
			control.Columns.Add("MESCOD", isUnicode ? 6 : 3, 0, RFCTYPE.CHAR);
			control.Columns.Add("MESFCT", isUnicode ? 6 : 3, 0, RFCTYPE.CHAR);
			control.Columns.Add("OUTMOD", isUnicode ? 2 : 1, 0, RFCTYPE.CHAR);
			control.Columns.Add("TEST", isUnicode ? 2 : 1, 0, RFCTYPE.CHAR);
			control.Columns.Add("SNDPOR", isUnicode ? 20 : 10, 0, RFCTYPE.CHAR);
			control.Columns.Add("SNDPRT", isUnicode ? 4 : 2, 0, RFCTYPE.CHAR);
			control.Columns.Add("SNDPRN", isUnicode ? 20 : 10, 0, RFCTYPE.CHAR);
			control.Columns.Add("SNDSAD", isUnicode ? 42 : 21, 0, RFCTYPE.CHAR);
			control.Columns.Add("SNDLAD", isUnicode ? 140 : 70, 0, RFCTYPE.CHAR);
			control.Columns.Add("REFINT", isUnicode ? 28 : 14, 0, RFCTYPE.CHAR);
			control.Columns.Add("REFGRP", isUnicode ? 28 : 14, 0, RFCTYPE.CHAR);
			control.Columns.Add("REFMES", isUnicode ? 28 : 14, 0, RFCTYPE.CHAR);
			control.Columns.Add("ARCKEY", isUnicode ? 140 : 70, 0, RFCTYPE.CHAR);
			control.Columns.Add("CREDAT", isUnicode ? 16 : 8, 0, RFCTYPE.DATE);
			control.Columns.Add("CRETIM", isUnicode ? 12 : 6, 0, RFCTYPE.TIME);
			control.Columns.Add("MESTYP", isUnicode ? 12 : 6, 0, RFCTYPE.CHAR);
			control.Columns.Add("IDOCTYP", isUnicode ? 16 : 8, 0, RFCTYPE.CHAR);
			control.Columns.Add("CIMTYP", isUnicode ? 16 : 8, 0, RFCTYPE.CHAR);
			control.Columns.Add("RCVPFC", isUnicode ? 4 : 2, 0, RFCTYPE.CHAR);
			control.Columns.Add("SNDPFC", isUnicode ? 4 : 2, 0, RFCTYPE.CHAR);
			control.Columns.Add("SERIAL", isUnicode ? 40 : 20, 0, RFCTYPE.CHAR);
			control.Columns.Add("EXPRSS", isUnicode ? 2 : 1, 0, RFCTYPE.CHAR);

			// Unlike IDOC_DATA_REC_40, this table starts with TABNAM, has a 10-character SEGNAM
			// after SEGNUM, and carries an extra DTINT2 column.
			RFCTable data = result.Tables.Add("IDOC_DATA");
			data.Columns.Add("TABNAM", isUnicode ? 20 : 10, 0, RFCTYPE.CHAR);
			data.Columns.Add("MANDT", isUnicode ? 6 : 3, 0, RFCTYPE.CHAR);
			data.Columns.Add("DOCNUM", isUnicode ? 32 : 16, 0, RFCTYPE.CHAR);
			data.Columns.Add("SEGNUM", isUnicode ? 12 : 6, 0, RFCTYPE.CHAR);
			data.Columns.Add("SEGNAM", isUnicode ? 20 : 10, 0, RFCTYPE.CHAR);
			data.Columns.Add("PSGNUM", isUnicode ? 12 : 6, 0, RFCTYPE.NUM);
			data.Columns.Add("HLEVEL", isUnicode ? 4 : 2, 0, RFCTYPE.CHAR);
			data.Columns.Add("DTINT2", isUnicode ? 4 : 2, 0, RFCTYPE.CHAR);
			data.Columns.Add("SDATA", isUnicode ? 2000 : 1000, 0, RFCTYPE.CHAR);

			return result;
		}

		void IXmlPersist.Write(XmlWriter writer)
		{
			// Write always emits Imports, Exports and Tables in this order, including empty ones.
			// Read accepts them in any order.
			writer.WriteStartElement("RfcFunction");
			writer.WriteAttributeString("Name", FunctionName);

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
			// The collections are cleared before the root element is checked. A failed or partial
			// read therefore leaves them empty or half filled, never in their previous state.
			RFCParameterCollection imports = Imports;
			RFCParameterCollection exports = Exports;
			RFCTableCollection tables = Tables;
			imports.Clear();
			exports.Clear();
			tables.Clear();

			if (reader.IsStartElement("RfcFunction"))
			{
				// A missing Name attribute becomes an empty string, which the FunctionName setter
				// then normalizes.
				string name = reader.GetAttribute("Name") ?? String.Empty;
				FunctionName = name;
				reader.ReadStartElement();
			}
			else
			{
				throw new ERPException(Messages.NoRfcFunctionnodefound);
			}

			while (reader.IsStartElement())
			{
				// An empty child such as <Imports/> has no end tag, so calling ReadEndElement on
				// it would fail. It is consumed with ReadStartElement alone.
				if (reader.IsEmptyElement)
				{
					reader.ReadStartElement();
				}
				else
				{
					switch (reader.Name)
					{
						case "Imports":
							reader.ReadStartElement();
							((IXmlPersist)imports).Read(reader);
							reader.ReadEndElement();
							break;
						case "Exports":
							reader.ReadStartElement();
							((IXmlPersist)exports).Read(reader);
							reader.ReadEndElement();
							break;
						case "Tables":
							reader.ReadStartElement();
							((IXmlPersist)tables).Read(reader);
							reader.ReadEndElement();
							break;
						// Unknown child elements are skipped with their whole subtree, so extra
						// content does not stop the read. Imports, Exports and Tables may appear
						// in any order.
						default:
							reader.Skip();
							break;
					}
				}
			}

			// The loop stops at the first non-start node, which is expected to be the closing
			// RfcFunction tag.
			reader.ReadEndElement();
		}

		/// <summary>
		/// Writes the function definition to a file.
		/// </summary>
		/// <param name="path">The path of the XML file.</param>
		public void SaveToXML(string path)
		{
			using (XmlWriter writer = XmlWriter.Create(path, XmlHelper.writerSettings))
			{
				((IXmlPersist)this).Write(writer);
				writer.Flush();
			}
		}

		/// <summary>
		/// Writes the function definition to an XML string.
		/// </summary>
		public string SaveToXML()
		{
			StringBuilder builder = new StringBuilder(8192);
			using (XmlWriter writer = XmlWriter.Create(builder, XmlHelper.writerSettings))
			{
				((IXmlPersist)this).Write(writer);
				// The builder is read only after the writer has been disposed, so all buffered
				// output is already in it. The 8192 capacity is only an initial size hint.
				writer.Flush();
			}
			return builder.ToString();
		}

		/// <summary>
		/// Reads the function definition from a file.
		/// </summary>
		/// <param name="path">The path of the XML file.</param>
		public void LoadFromXML(string path)
		{
			using (XmlReader reader = XmlReader.Create(path, XmlHelper.readerSettings))
			{
				((IXmlPersist)this).Read(reader);
			}
		}

		/// <summary>
		/// Reads the complete function definition from the specified <see cref="TextReader"/>.
		/// </summary>
		/// <param name="reader">The reader.</param>
		public void LoadFromXML(TextReader reader)
		{
			using (XmlReader xmlReader = XmlReader.Create(reader, XmlHelper.readerSettings))
			{
				((IXmlPersist)this).Read(xmlReader);
			}
		}

		/// <summary>
		/// Reads the function definition from an XML string.
		/// </summary>
		/// <param name="xml">The XML.</param>
		public void LoadFromXMLString(string xml)
		{
			// A null xml makes the StringReader constructor throw ArgumentNullException before any
			// collection is cleared.
			using (StringReader stringReader = new StringReader(xml))
			{
				// The string overload shares the TextReader path, so it uses the same reader
				// settings and the same clearing behavior.
				LoadFromXML(stringReader);
			}
		}

		/// <summary>
		/// Creates a log file if logging is active.
		/// </summary>
		/// <param name="suffix">The file suffix.</param>
		/// <param name="server">The server whose logging settings apply.</param>
		private void WriteLog(string suffix, RFCServer server)
		{
			string logDir = server.LogDir;
			// Nothing is written when logging is off or no log directory is set.
			if (!server.Logging || String.IsNullOrEmpty(logDir))
			{
				return;
			}

			// Slashes in the function name would be read as directory separators, so they are
			// replaced. For example, prefix "P", name "/X/Y" and suffix "r" give "P__X_Y_sr.xml".
			string fileName = Global.GetLogPrefix() + "_" + FunctionName.Replace("/", "_")
				+ "_s" + suffix + ".xml";
			// An existing file with the same name is overwritten.
			SaveToXML(Path.Combine(logDir, fileName));
		}

		internal void LogPreExecute(RFCServer server)
		{
			// The pre-execution log ends in "_sr" and the post-execution log in "_ss", so both can
			// exist for the same prefix.
			WriteLog("r", server);
		}

		internal void LogPostExecute(RFCServer server)
		{
			WriteLog("s", server);
		}

		internal void CheckImplementation(RFCServer server)
		{
			IServerFunction newImplementation;
			// An existing implementation is reused only when it matches the server's kind.
			// Otherwise a new wrapper bound to this function is created, and any state held by the
			// old one is dropped. This is what happens when the function is moved between a
			// classic and an NW server.
			if (server.Implementation is ClassicRFCServer)
			{
				if (implementation is ClassicRFCServerFunction)
				{
					newImplementation = implementation;
				}
				else
				{
					newImplementation = new ClassicRFCServerFunction(this);
				}
			}
			else if (server.Implementation is NwServer)
			{
				if (implementation is NwServerFunction)
				{
					newImplementation = implementation;
				}
				else
				{
					newImplementation = new NwServerFunction(this);
				}
			}
			else
			{
				// For any other server kind the current implementation is kept. If none was ever
				// assigned, it stays null and the call in Execute fails with a null reference.
				newImplementation = implementation;
			}
			implementation = newImplementation;
		}

		internal void Execute(RFCServer server)
		{
			// The implementation must be resolved against this server's kind before every call,
			// because the same function object can be served by different server kinds.
			CheckImplementation(server);
			implementation.Execute(server);
		}

		internal IServerFunction implementation;
	}

	/// <summary>
	/// Represents a collection of server functions.
	/// </summary>
	public sealed class RFCServerFunctionCollection : System.Collections.Generic.IList<RFCServerFunction>
	{
		/// <summary>
		/// Gets the number of elements contained in the collection.
		/// </summary>
		/// <value></value>
		public int Count
		{
			get
			{
				return functions.Count;
			}
		}

		bool System.Collections.Generic.ICollection<RFCServerFunction>.IsReadOnly
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Returns an enumerator that iterates through the collection.
		/// </summary>
		/// <returns>A <see cref="System.Collections.Generic.IEnumerator{T}"/> that can be used to iterate through the collection.</returns>
		public System.Collections.Generic.IEnumerator<RFCServerFunction> GetEnumerator()
		{
			return functions.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Copies the elements of the collection to an <see cref="Array"/>, starting at a particular <see cref="Array"/> index.
		/// </summary>
		/// <param name="array">The one-dimensional <see cref="Array"/> that is the destination of the elements copied from the collection. The <see cref="Array"/> must have zero-based indexing.</param>
		/// <param name="arrayIndex">The zero-based index in <paramref name="array"/> at which copying begins.</param>
		public void CopyTo(RFCServerFunction[] array, int arrayIndex)
		{
			functions.CopyTo(array, arrayIndex);
		}

		/// <summary>
		/// Determines whether an element is in the collection.
		/// </summary>
		/// <param name="item">The object to locate in the collection.</param>
		/// <returns><c>true</c> if <paramref name="item"/> is found in the <see cref="ICollection{T}"/>; otherwise, <c>false</c>.</returns>
		public bool Contains(RFCServerFunction item)
		{
			return functions.Contains(item);
		}

		/// <summary>
		/// Determines whether this collection contains a function with the specified name.
		/// </summary>
		/// <param name="name">The function name.</param>
		public bool Contains(string name)
		{
			int index;
			// Name lookups go through the NamedList. Functions created via Add(string) carry the
			// upper-case, trimmed form of the name they were given.
			return functions.TryGetIndex(name, out index);
		}

		/// <summary>
		/// Determines the index of a specific item in the list.
		/// </summary>
		/// <param name="item">The object to locate in the list.</param>
		/// <returns>The index of <paramref name="item"/> if found in the list; otherwise, -1.</returns>
		public int IndexOf(RFCServerFunction item)
		{
			return functions.IndexOf(item);
		}

		/// <summary>
		/// Gets or sets the element at the specified index.
		/// </summary>
		/// <value></value>
		public RFCServerFunction this[int index]
		{
			get
			{
				return functions[index];
			}
			set
			{
				functions[index] = value;
			}
		}

		/// <summary>
		/// Gets or sets the function with the specified name.
		/// </summary>
		/// <param name="name">The function name.</param>
		/// <returns></returns>
		public RFCServerFunction this[string name]
		{
			get
			{
				return functions[name];
			}
			set
			{
				functions[name] = value;
			}
		}

		/// <summary>
		/// Attempts to retrieve a function with a specified name.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="function"></param>
		/// <returns></returns>
		internal bool TryGetValue(string name, out RFCServerFunction function)
		{
			return functions.TryGetValue(name, out function);
		}

		/// <summary>
		/// Adds a function to this collection.
		/// </summary>
		public void Add(RFCServerFunction rfcServerFunction)
		{
			functions.Add(rfcServerFunction);
		}

		/// <summary>
		/// Adds a function to this collection.
		/// </summary>
		/// <param name="functionName">Name of the function.</param>
		public RFCServerFunction Add(string functionName)
		{
			// The function is constructed first and then added through Add(RFCServerFunction), so
			// both Add overloads store entries the same way.
			RFCServerFunction result = new RFCServerFunction(functionName);
			Add(result);
			return result;
		}

		/// <summary>
		/// Inserts a function at the specified index.
		/// </summary>
		/// <param name="index">The insertion position.</param>
		/// <param name="item">The new function.</param>
		public void Insert(int index, RFCServerFunction item)
		{
			functions.Insert(index, item);
		}

		/// <summary>
		/// Removes a function at the specified index.
		/// </summary>
		/// <param name="index">The index of the function to remove.</param>
		public void RemoveAt(int index)
		{
			functions.RemoveAt(index);
		}

		/// <summary>
		/// Removes the function with the specified name.
		/// </summary>
		/// <param name="name">Name of the function to remove.</param>
		public void RemoveAt(string name)
		{
			functions.RemoveAt(name);
		}

		/// <summary>
		/// Removes the specific function.
		/// </summary>
		/// <param name="item">The function to remove.</param>
		/// <returns>
		/// <c>true</c> if the function was removed; otherwise, <c>false</c>. This method also returns false if <paramref name="item"/> was not found in the list.
		/// </returns>
		public bool Remove(RFCServerFunction item)
		{
			return functions.Remove(item);
		}

		/// <summary>
		/// Removes all functions.
		/// </summary>
		public void Clear()
		{
			functions.Clear();
		}

		private readonly NamedList<RFCServerFunction> functions = new NamedList<RFCServerFunction>();
	}
}
