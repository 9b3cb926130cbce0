using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Collections;
using System.Threading;

using Wellano.Common;

namespace ERPConnect
{
	/// <summary>
	/// Your connection to the SAP system. Optionally, R3Connection may be deserialized to a connection string.
	/// </summary>
	public class R3Connection : IDisposable
	{
		/// <summary>
		/// The lock to keep the functions independant in multithread environments.
		/// </summary>
		internal readonly object connectionLock = new object();
		private readonly object cacheLock = new object();	// required for functioncachting

        //Sorted List contains cached RFC Functions, which have been loaded via dictionary
        private SortedList<string, string> functionCache = new SortedList<string, string>();


		// Connection settings

		/// <summary>
		/// The wrapper implementation used.
		/// </summary>
		internal IClient implementation;

		/// <summary>
		/// Default is true.
		/// </summary>
		public bool MultithreadingEnvironment { get; set; } = true;

		public R3Connection()
		{
			Protocol = ClientProtocol.RFC;
			ConnectionString = string.Empty;
			SNCSettings = new SNCSettings();
			SAPEncodingInfo = SAPEncodingInfo.DefaultLittleEndian;
		}

		public R3Connection(string connectionString) : this()
		{
			ConnectionString = connectionString;
		}

		public R3Connection(string host, int systemNumber, string userName, string password, string language, string client) : this()
		{
			Protocol = ClientProtocol.RFC;
			Host = host;
			SystemNumber = systemNumber;
			Language = language;
			Client = client;
			UserName = userName;
			Password = password;
		}

		public R3Connection(string host, int systemNumber, SNCSettings sncSettings, string language, string client) : this()
		{
			Protocol = ClientProtocol.RFC;
			Host = host;
			SystemNumber = systemNumber;
			Language = language;
			Client = client;
			SNCSettings = sncSettings;
		}

		public ClientProtocol Protocol { get; set; }

		/// <summary>
		/// Whether the connection is open.
		/// </summary>
		public bool IsOpen { get; internal set; }

		/// <summary>
		/// The connection string. If not empty, other connection properties are ignored.
		/// </summary>
		public string ConnectionString { get; set; }

		private string logDir = string.Empty;

		private string host = string.Empty;

		public string Host
		{
			get
			{
				return this.host;
			}
			set
			{
				this.host = String.IsNullOrEmpty(value) ? string.Empty : value.Trim();
			}
		}

		public int SystemNumber { get; set; }

		/// <summary>
		/// Set to true if you want to use loadbalancing. 
		/// </summary>
		public bool UsesLoadBalancing { get; set; }

		private string messageServer = string.Empty;

		public string MessageServer
		{
			get
			{
				return this.messageServer;
			}
			set
			{
				this.messageServer = String.IsNullOrEmpty(value) ? string.Empty : value.Trim();
			}
		}

		private string sid = string.Empty;

		public string SID
		{
			get
			{
				return this.sid;
			}
			set
			{
				this.sid = String.IsNullOrEmpty(value) ? string.Empty : value.Trim();
			}
		}

		private string logonGroup = string.Empty;

		public string LogonGroup
		{
			get
			{
				return this.logonGroup;
			}
			set
			{
				this.logonGroup = String.IsNullOrEmpty(value) ? string.Empty : value.Trim();
			}
		}

		private string userName = string.Empty;

		public string UserName
		{
			get
			{
				return this.userName;
			}
			set
			{
				this.userName = String.IsNullOrEmpty(value) ? string.Empty : value.Trim();
			}
		}

		private string password = string.Empty;

		public string Password
		{
			get
			{
				return this.password;
			}
			set
			{
				this.password = String.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		public SNCSettings SNCSettings { get; set; }

		public X509Certificate2 X509Certificate { get; set; }

		private string client = string.Empty;

		public string Client
		{
			get
			{
				return this.client;
			}
			set
			{
				this.client = String.IsNullOrEmpty(value) ? string.Empty : value.Trim();
			}
		}

		private string language = string.Empty;

		public string Language
		{
			get
			{
				return this.language;
			}
			set
			{
				this.language = String.IsNullOrEmpty(value) ? string.Empty : value.Trim();
			}
		}

		public bool UseGui { get; set; }

		/// <summary>
		/// Character Encoding and Packing that will be used for RFC communication.
		/// </summary>
		public SAPEncodingInfo SAPEncodingInfo
		{
			get;
			internal set;
		}

		private SAPEncodingInfo initialEncoding;

		public SAPEncodingInfo InitialEncoding
		{
			get
			{
				return initialEncoding ?? SAPEncodingInfo.DefaultLittleEndian;
			}
			set
			{
				if (value != null && ClientProtocol.NWRFC != Protocol)
					throw new InvalidOperationException("Only supported for NWRFC");

				initialEncoding = value == null || SAPEncodingInfo.DefaultLittleEndian.SAPCodepage == value.SAPCodepage ? null
					: value;
			}
		}

		/// <summary>
		/// Keep in mind that this returns the current value used, which was get after login! Doesn't allow to set the property.
		/// </summary>
		public bool IsUnicode
		{
			get
			{
				return SAPEncodingInfo.TwoBytesPerCharacter;
			}
		}

		public string Codepage
		{
			get
			{
				return SAPEncodingInfo.SAPCodepage.ToString(CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// The kernel release of your counterpart
		/// </summary>
		public string KernelRelease { get; internal set; }

		/// <summary>
		/// The kernel release of your counterpart
		/// </summary>
		public string PartnerRelease { get; internal set; }

		/// <summary>
		/// The id of the CPIC conversation (null if the conversation is not open).
		/// </summary>
		public string CpicConversationId { get; internal set; }

		/// <summary>
		/// Don't fill Language, Character Set, unicode, destinationsystem, logon messages
		/// </summary>
		public bool SkipGetSystemInfo { get; set; }

		public bool Logging { get; set; }

		public string LogDir
		{
			get
			{
				return logDir ?? string.Empty;
			}
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					logDir = null;
					return;
				}
				value = value.Trim();
				if (string.IsNullOrEmpty(value) || !Directory.Exists(value))
				{
					logDir = null;
					return;
				}
				if (!value.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
					value += Path.DirectorySeparatorChar;
				logDir = value;
			}
		}

		private string dynamicAbapCustomFunction = "RFC_ABAP_INSTALL_AND_RUN";

		public string DynamicABAPCustomFunction
		{
			get { return dynamicAbapCustomFunction; }
			set
			{
				dynamicAbapCustomFunction = (String.IsNullOrEmpty(value) ? string.Empty : value.Trim().ToUpperInvariant());
			}
		}

		public bool CacheMetadata { get; set; }

		private string readTableFunctionName;

		public string ReadTableFunctionName
		{
			get
			{
				return readTableFunctionName ?? "RFC_READ_TABLE";
			}
			set
			{
				readTableFunctionName = "RFC_READ_TABLE".Equals(value, StringComparison.Ordinal) ? null : StringHelper.ToUpperTrimNull(value);
			}
		}

		/// <summary>
		/// Gets the value of a connection string parameter (case-insensitive); or empty if not found.
		/// </summary>
		/// <param name="connectionString">not null</param>
		/// <returns>empty if not found</returns>
		public static string GetConnectionStringParameterValue(string connectionString, string parameterName)
		{
			if (string.IsNullOrEmpty(parameterName)) throw new ArgumentException("cannot be null or empty", parameterName);
			foreach (var pair in ToParameters(connectionString))
			{
				if (parameterName.Equals(pair.Key, StringComparison.OrdinalIgnoreCase))
					return pair.Value;
			}
			return string.Empty;
		}

		private void CheckLogonProperties(bool useLoadBalancing, bool useTicket)
		{
			var sb = new StringBuilder();
			if (useLoadBalancing)
			{
				if (string.IsNullOrEmpty(messageServer))
					sb.Append(nameof(MessageServer)).Append(", ");
				if (string.IsNullOrEmpty(sid))
					sb.Append(nameof(SID)).Append(", ");
				if (string.IsNullOrEmpty(logonGroup))
					sb.Append(nameof(LogonGroup)).Append(", ");
			}
			else
			{
				if (string.IsNullOrEmpty(host))
					sb.Append(nameof(Host)).Append(", ");
			}

			if (string.IsNullOrEmpty(client))
				sb.Append(nameof(Client)).Append(", ");

			if (!useTicket && X509Certificate == null)
			{
				var sncSettings = SNCSettings;
				if (sncSettings != null && sncSettings.Enabled)
				{
					if (string.IsNullOrEmpty(sncSettings.PartnerName))
						sb.Append(nameof(SNCSettings) + "." + nameof(sncSettings.PartnerName)).Append(", ");
				}
				else
				{
					if (string.IsNullOrEmpty(userName))
						sb.Append(nameof(UserName)).Append(", ");
					if (string.IsNullOrEmpty(password))
						sb.Append(nameof(Password)).Append(", ");
				}
			}

			var length = sb.Length;
			if (length > 0)
				throw new InvalidParameterException("The following properties have invalid values: " + sb.ToString(0, length - 2));
		}

		private void SetImplementation()
		{
			switch (Protocol)
			{
				case ClientProtocol.RFC:
					if (implementation is ERPConnect.Classic.ClassicClient)
						break;
					implementation?.Dispose();
					implementation = new ERPConnect.Classic.ClassicClient(this);
					break;
				case ClientProtocol.NWRFC:
					if (implementation is ERPConnect.NW.NwClient)
						break;
					implementation?.Dispose();
					implementation = new ERPConnect.NW.NwClient(this);
					break;
				default:
					throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Opens the connection. In addition to a logon all connection settings will be updated 
		/// after using this method (Unicode, Language, Character set of source system, ...), see <see cref="SkipGetSystemInfo"/>.
		/// </summary>
		public void Open(string rfcConnectionString)
		{
			var multithreading = MultithreadingEnvironment;
			if (multithreading)
				Monitor.Enter(connectionLock);
			try
			{
				if (IsOpen) // reopen
					Close();

				if (string.IsNullOrEmpty(rfcConnectionString))
					throw new ArgumentException("Parameter is null or empty", "connectionString");

				if (!LIC.IsValid())
					throw new ERPException("Licence is not valid");

				SetImplementation();
				implementation.Connect(rfcConnectionString);
			}
			catch
			{
				Close();
				throw;
			}
			finally
			{
				if (multithreading)
					Monitor.Exit(connectionLock);
			}
		}

		/// <summary>
		/// Opens the connection. In addition to a logon all connection settings will be updated 
		/// after using this method (Unicode, Language, Character set of source system, ...), see <see cref="SkipGetSystemInfo"/>.
		/// </summary>
		/// <param name="useLoadBalancing">use load balancing</param>
		public void Open(bool useLoadBalancing)
		{
			if (!string.IsNullOrEmpty(ConnectionString))
			{
				Open(ConnectionString);
				return;
			}
			var multithreading = MultithreadingEnvironment;
			if (multithreading)
				Monitor.Enter(connectionLock);
			try
			{
				if (IsOpen) // reopen
					Close();

				if (!LIC.IsValid())
					throw new ERPException("Licence is not valid");

				CheckLogonProperties(useLoadBalancing, false);
				SetImplementation();
				implementation.Connect(useLoadBalancing);
			}
			catch
			{
				Close();
				throw;
			}
			finally
			{
				if (multithreading)
					Monitor.Exit(connectionLock);
			}
		}

		/// <summary>
		/// Opens the connection. In addition to a logon all connection settings will be updated 
		/// after using this method (Unicode, Language, Character set of source system, ...), see <see cref="SkipGetSystemInfo"/>.
		/// </summary>
		public void Open()
		{
			Open(UsesLoadBalancing);
		}

		/// <summary>
		/// Closes the current connection. Throws no exception.
		/// </summary>
		public void Close()
		{
			var multithreading = MultithreadingEnvironment;
			if (multithreading)
				Monitor.Enter(connectionLock);
			try
			{
				if (!IsOpen)
					return;
				implementation?.Disconnect();
			}
			catch
			{
			}
			finally
			{
				IsOpen = false;
				if (multithreading)
					Monitor.Exit(connectionLock);
			}
		}

		/// <summary>
		/// Opens the connection using an SAP ticket, e.g. by SNC.
		/// In addition to a logon all connection settings will be updated 
		/// after using this method (Unicode, Language, Character set of source system, ...), see <see cref="SkipGetSystemInfo"/>.
		/// </summary>
		/// <param name="ticket">The SSO2 Ticket</param>
		/// <param name="loadBalancing">Set to true if you want to use load balancing</param>
		public void OpenSSO(string ticket, bool loadBalancing)
		{
			var multithreading = MultithreadingEnvironment;
			if (multithreading)
				Monitor.Enter(connectionLock);
			try
			{
				if (IsOpen) // reopen
					Close();

				if (!LIC.IsValid())
					throw new ERPException("Licence is not valid");

				SetImplementation();
				var connectionString = ConnectionString;
				if (string.IsNullOrEmpty(connectionString))
				{
					CheckLogonProperties(loadBalancing, true);
					implementation.Connect(loadBalancing, ticket);
				}
				else
				{
					implementation.Connect(connectionString, ticket);
				}
			}
			catch
			{
				Close();
				throw;
			}
			finally
			{
				if (multithreading)
					Monitor.Exit(connectionLock);
			}
		}

		/// <summary>
		/// Opens the connection using a SAP ticket. In addition to a logon all connection settings will be updated 
		/// after using this method (Unicode, Language, Character set of source system, ...), see <see cref="SkipGetSystemInfo"/>.
		/// </summary>
		/// <param name="ticket">The SSO2 ticket.</param>
		public void OpenSSO(string ticket)
		{
			OpenSSO(ticket, false);
		}

		/// <summary>
		/// Retrieves an SSO2 ticket.
		/// </summary>
		/// <returns>An SSO2 ticket.</returns>
		public string GetSSOTicket(bool loadBalancing)
		{
			var multithreading = MultithreadingEnvironment;
			if (multithreading)
				Monitor.Enter(connectionLock);
			try
			{
				if (IsOpen)
					Close();
				if (!LIC.IsValid())
					throw new ERPException("Licence is not valid");
				SetImplementation();
				return implementation.RetrieveTicket(loadBalancing);
			}
			catch
			{
				Close();
				throw;
			}
			finally
			{
				if (multithreading)
					Monitor.Exit(connectionLock);
			}
		}

		/// <summary>
		/// Retrieves an SSO2 ticket.
		/// </summary>
		/// <returns>An SSO2 ticket.</returns>
		public string GetSSOTicket()
		{
			return GetSSOTicket(false);
		}

		internal void LockCache()
		{
			if (!CacheMetadata)
				return;
			Monitor.Enter(cacheLock);
		}

		internal void UnlockCache()
		{
			if (!CacheMetadata)
				return;
			Monitor.Exit(cacheLock);
		}

        /// <summary>
        /// Tries to read the structure from the cache object.
        /// </summary>
        /// <returns>True, if the cache object could be loaded</returns>
        internal bool TryLoadFromCache(RFCFunction rfcFunction)
        {
            if (!CacheMetadata)
                return false;

            string functionName = rfcFunction.Name;
            string functionDefinition;

            if (functionCache.TryGetValue(functionName, out functionDefinition))
            {
                rfcFunction.LoadFromXMLString(functionDefinition);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Caches the RFC Function 
        /// </summary>
        /// <param name="rfcFunction"></param>
        internal void SaveToCache(RFCFunction rfcFunction)
        {
            if (!CacheMetadata)
                return;

            functionCache.Add(rfcFunction.Name, rfcFunction.SaveToXML());
        }

		/// <summary>
        /// Creates an RFC function declaration. If metadata caching is enabled, a cached metadata is returned, if available. 
		/// </summary>
		/// <param name="name">Function name. See RFC_SYSTEM_INFO on how to find the available names (e.g. via transaction se37).</param>
		/// <returns>The created instance. Here you have to fill the import parameters.</returns>
		public RFCFunction CreateFunction(string name)
		{
			if (string.IsNullOrEmpty(name))
				throw new ArgumentException("cannot be null or empty", nameof(name));
			if (!IsOpen)
				throw new InvalidOperationException("connection is closed");

            return RFCFunction.CreateFromDataDictionary(this, name);
        }

		/// <summary>
		/// Creates a BAPI function declaration. Optionally, accesses the function via metadata cache.
		/// </summary>
		/// <param name="businessObjectName">Object name, see transaction BAPI for a choice</param>
		/// <param name="methodName">Method name, see transaction BAPI for a choice</param>
		/// <returns>The created instance. Here you have to fill the import parameters.</returns>
		public BusinessObjectMethod CreateBapi(string businessObjectName, string methodName)
		{
			if (!IsOpen)
				throw new InvalidOperationException("connection is closed");
            return BusinessObjectMethod.CreateFromDataDictionary(this, businessObjectName, methodName);
        }

		/// <summary>
		/// Creates an instance of a query.
		/// </summary>
		/// <param name="WorkSpace">Workspace of the query.</param>
		/// <param name="UserGroup">Maingroup of the query.</param>
		/// <param name="QueryName">Name of the query.</param>
		/// <returns>The created instance.</returns>
		public ERPConnect.Queries.Query CreateQuery(ERPConnect.Queries.WorkSpace WorkSpace, string UserGroup, string QueryName)
		{
			if (!IsOpen)
				throw new InvalidOperationException("connection is closed");

			var Query = new ERPConnect.Queries.Query(this);
			Query.Name = QueryName;
			Query.WorkArea = WorkSpace;
			Query.UserGroup = UserGroup;
			Query.RefreshFieldsAndSelections();
			return Query;
		}
		/// <summary>
		/// Creates an instance of a BWCube.
		/// </summary>
		/// <param name="CubeName">Name of the BWCube.</param>
		/// <returns>The created instance.</returns>
		public ERPConnect.BW.BWCube CreateBWCube(string CubeName)
		{
			if (!IsOpen)
				throw new InvalidOperationException("connection is closed");

			var cube = new ERPConnect.BW.BWCube(this);
			cube.CreateCube(CubeName);
			return cube;
		}

		/// <summary>
		/// Creates an instance of an idoc.
		/// </summary>
		/// <param name="IdocType">Idoctype of the idoc.</param>
		/// <param name="Enhancement">Enhancement of the idoc.</param>
		/// <returns>The created instance.</returns>
		public ERPConnect.Idocs.Idoc CreateIdoc(string IdocType, string Enhancement)
		{
			return InternalCreateIdoc(IdocType, Enhancement, false);
		}

		/// <summary>
		/// Creates an instance of an idoc. The segments don't contain any fields by default.
		/// You have to fill each segment's field collection manually.
		/// </summary>
		/// <param name="IdocType">Idoctype of the idoc.</param>
		/// <param name="Enhancement">Enhancement of the idoc.</param>
		/// <returns>The created instance.</returns>
		public ERPConnect.Idocs.Idoc CreateEmptyIdoc(string IdocType, string Enhancement)
		{
			return InternalCreateIdoc(IdocType, Enhancement, true);
		}

		private ERPConnect.Idocs.Idoc InternalCreateIdoc(string IdocType, string Enhancement, bool CreateEmpty)
		{
			IdocType = IdocType.ToUpperInvariant();

			RFCFunction GetIdocStructure = CreateFunction("IDOCTYPE_READ_COMPLETE");
			GetIdocStructure.Exports["PI_IDOCTYP"].ParamValue = IdocType;
			GetIdocStructure.Exports["PI_CIMTYP"].ParamValue = Enhancement;
			try
			{
				GetIdocStructure.Execute();
			}
			catch (ERPException ex)
			{
				if (ex.ABAPException.Trim().Equals("SEGMENT_UNKNOWN"))
				{
					//PI_Release is only required in older R/3 systems. ABAP returns an exception if PI_Type ist set and PI_Release not (SEGMENT_UNKNOWN). 
					GetIdocStructure.Exports["PI_RELEASE"].ParamValue = "    ";
					GetIdocStructure.Execute();
				}
				else
				{
					throw new ERPException("Get IDoc failed: " + ex.ToString());
				}
			}

			RFCStructure Header = GetIdocStructure.Imports["PE_HEADER"].ToStructure();

			var idoc = new ERPConnect.Idocs.Idoc(IdocType, Enhancement)
			{
				Connection = this,
				MANDT = client,
				Description = Header["DESCRP"].ToString(),
			};

			//--> The hardest part
			//First add the segments to the idoc without fields
			RFCTable Segments = GetIdocStructure.Tables["PT_SEGMENTS"];
			var dict = new Hashtable();

			for (int i = 0; i < Segments.RowCount; i++)
			{
				if (Segments[i, "PARPNO"].ToString() == "0000")
				{
					//root segment
					var seg = new ERPConnect.Idocs.IdocSegment();

					if (!CreateEmpty)
						idoc.Segments.Add(seg);

					seg.SegmentName = Segments[i, "SEGMENTTYP"].ToString();
					seg.SegmentType = Segments[i, "SEGMENTDEF"].ToString();
					seg.Description = Segments[i, "DESCRP"].ToString();
					int maxOccur = Convert.ToInt32(Segments[i, "GRP_OCCMAX"].ToString().Substring(5, 5), CultureInfo.InvariantCulture);
					seg.MaxOccur = maxOccur == 0 ? Convert.ToInt32(Segments[i, "OCCMAX"].ToString().Substring(5, 5), CultureInfo.InvariantCulture) : maxOccur;
					if (seg.MaxOccur == 0)
						seg.MaxOccur = 1;

					string nr = Segments[i, "NR"].ToString();
					dict.Add(nr, seg);
				}
				else
				{
					string parentnr = Segments[i, "PARPNO"].ToString();
					string nr = Segments[i, "NR"].ToString();
					var parent = (ERPConnect.Idocs.IdocSegment)dict[parentnr];

					if (parent == null)
						throw new ERPException("The idoc structure is not valid");

					var seg = new ERPConnect.Idocs.IdocSegment();

					if (!CreateEmpty)
						parent.ChildSegments.Add(seg);

					seg.SegmentName = Segments[i, "SEGMENTTYP"].ToString();
					seg.SegmentType = Segments[i, "SEGMENTDEF"].ToString();
					seg.Description = Segments[i, "DESCRP"].ToString();
					int maxOccur = Convert.ToInt32(Segments[i, "GRP_OCCMAX"].ToString().Substring(5, 5), CultureInfo.InvariantCulture);
					seg.MaxOccur = maxOccur == 0 ? Convert.ToInt32(Segments[i, "OCCMAX"].ToString().Substring(5, 5), CultureInfo.InvariantCulture) : maxOccur;
					if (seg.MaxOccur == 0)
						seg.MaxOccur = 1;

					dict.Add(nr, seg);
				}
			}


			//Second, fill the segments with fields
			RFCTable Fields = GetIdocStructure.Tables["PT_FIELDS"];
			var enum1 = dict.GetEnumerator();
			while (enum1.MoveNext())
			{
				var seg = (ERPConnect.Idocs.IdocSegment)enum1.Value;
				for (int i = 0; i < Fields.RowCount; i++)
				{
					if (Fields[i, "SEGMENTTYP"].ToString().Trim() == seg.SegmentName.Trim())
					{
						seg.Fields.Add(
							Fields[i, "FIELDNAME"].ToString(),
							Fields[i, "DESCRP"].ToString(),
							Convert.ToInt32(Fields[i, "EXTLEN"].ToString(), CultureInfo.InvariantCulture),
							Convert.ToInt32(Fields[i, "BYTE_FIRST"].ToString(), CultureInfo.InvariantCulture) - 64,
							Fields[i, "DATATYPE"].ToString(),
							"");
					}
				}
				idoc.StoreSegmentForFurtherUse((ERPConnect.Idocs.IdocSegment)seg.Clone());
			}

			return idoc;
		}

		/// <summary>
		/// Tests whether the connection is still alive. Closes the connection if not.
		/// </summary>
		/// <returns>True if the connection is still alive, false otherwise.</returns>
		public bool Ping()
		{
			var answer = implementation != null && implementation.Ping();
			if (!answer)
				Close();
			return answer;
		}

		/// <summary>
		/// Set to true if you want to debug the dynamic ABAP (search the temp program in a debugging tool).
		/// </summary>
		/// <param name="value">True, if temporary ABAP function module is not to be deleted</param>
		public void SetAbapDebug(bool value)
		{
			if (!IsOpen)
				throw new InvalidOperationException("connection is closed");
			if (implementation == null)
				throw new ERPException(Messages.ConnectionIsNotValid);
			implementation.SetAbapDebug(value);
		}

		/// <returns>SAP TID</returns>
		public string CreateTID()
		{
			SetImplementation();
			return implementation.MakeTid();
		}

		/// <param name="tid">SAP TID</param>
		public void ConfirmTID(string tid)
		{
			if (!IsOpen)
				throw new InvalidOperationException("connection is closed");
			implementation.ConfirmTid(tid);
		}

		/// <summary>
		/// True for normal systems. Sandbox/demo systems may return false.
		/// </summary>
		/// <returns>True, if source system is editable</returns>
		public bool IsSystemEditable()
		{
			if (!IsOpen)
				throw new InvalidOperationException("connection is closed");
			var functionInformation = CreateFunction("TR_SYS_PARAMS");
			functionInformation.Execute();
			return functionInformation.Imports["SYSTEMEDIT"].ParamValue.ToString() != "N";
		}

		/// <summary>
		/// Writes a message to the logfile.
		/// </summary>
		/// <param name="message">The string to be written into the log file.</param>
		public void Log(string message)
		{
			Global.AppendLogEntry(message, logDir);
		}


		/// <param name="programList"></param>
		public static void AllowStartProgram(string programList)
		{
			RFCAPI.AllowStartProgram(programList);
		}

		/// <summary>
		/// Creates a deep copy of the object.
		/// </summary>
		/// <returns>LIBCLI R3Connection</returns>
		public R3Connection Clone()
		{
			var myClone = new R3Connection();
			try
			{
				myClone.CacheMetadata = this.CacheMetadata;
				myClone.Client = this.Client;
				myClone.ConnectionString = this.ConnectionString;
				myClone.DynamicABAPCustomFunction = this.DynamicABAPCustomFunction;
				myClone.Host = this.Host;
				myClone.Language = this.Language;
				myClone.LogDir = this.LogDir;
				myClone.Logging = this.Logging;
				myClone.LogonGroup = this.LogonGroup;
				myClone.MessageServer = this.MessageServer;
				myClone.MultithreadingEnvironment = this.MultithreadingEnvironment;
				myClone.Password = this.Password;
				myClone.Protocol = this.Protocol;
				var sapEncodingInfo = this.SAPEncodingInfo;
				myClone.SAPEncodingInfo = sapEncodingInfo == null ? null : new SAPEncodingInfo(sapEncodingInfo);
				myClone.SID = this.SID;
				myClone.SkipGetSystemInfo = this.SkipGetSystemInfo;
				myClone.SNCSettings.Enabled = this.SNCSettings.Enabled;
				myClone.SNCSettings.LibraryPath = this.SNCSettings.LibraryPath;
				myClone.SNCSettings.Mechanism = this.SNCSettings.Mechanism;
				myClone.SNCSettings.PartnerName = this.SNCSettings.PartnerName;
				myClone.SNCSettings.OwnName = this.SNCSettings.OwnName;
				myClone.SNCSettings.QualityOfProtection = this.SNCSettings.QualityOfProtection;
				myClone.SystemNumber = this.SystemNumber;
				myClone.UseGui = this.UseGui;
				myClone.UserName = this.UserName;
				myClone.UsesLoadBalancing = this.UsesLoadBalancing;
				var x509Certificate = this.X509Certificate;
				myClone.X509Certificate = x509Certificate == null ? null : new X509Certificate2(x509Certificate);
			}
			catch
			{
				myClone.Dispose();
				throw;
			}
			return myClone;
		}

		internal static IEnumerable<KeyValuePair<string, string>> ToParameters(string connectionString)
		{
			if (string.IsNullOrEmpty(connectionString))
				yield break;

			const int SCAN_BEGIN = 0;
			const int SCAN_KEY_NAME = 1;
			// "="
			const int SCAN_VALUE_LEXEME = 2;
			const int SCAN_VALUE_STRING = 3;
			const int SCAN_QUOTED = 4;
			const int SCAN_QUOTESLASH = 5;
			int state = SCAN_BEGIN;

			int length = connectionString.Length;
			int valueBeginIndex = 0;
			string key = null;
			var quotedValue = new StringBuilder(32);

			for (int index = 0; length > index; index++)
			{
				char next = connectionString[index];
				switch (state)
				{
					case SCAN_BEGIN:
						if (!char.IsWhiteSpace(next))
						{
							valueBeginIndex = index;
							state = SCAN_KEY_NAME;
						}
						break;
					case SCAN_KEY_NAME:
						if (char.IsWhiteSpace(next))
							throw new ArgumentException("whitespace in key", nameof(connectionString));
						if ('=' == next)
						{
							if (index == valueBeginIndex)
								throw new ArgumentException("key is empty", nameof(connectionString));
							key = connectionString.Substring(valueBeginIndex, index - valueBeginIndex);
							state = SCAN_VALUE_LEXEME;
						}
						break;
					case SCAN_VALUE_LEXEME:
						if (char.IsWhiteSpace(next))
						{
							yield return new KeyValuePair<string, string>(key, string.Empty);
							state = SCAN_BEGIN;
						}
						else if ('"' == next)
						{
							valueBeginIndex = index + 1;
							state = SCAN_QUOTED;
						}
						else
						{
							valueBeginIndex = index;
							state = SCAN_VALUE_STRING;
						}
						break;
					case SCAN_VALUE_STRING:
						if (char.IsWhiteSpace(next))
						{
							yield return new KeyValuePair<string, string>(key, connectionString.Substring(valueBeginIndex, index - valueBeginIndex));
							state = SCAN_BEGIN;
						}
						break;
					case SCAN_QUOTED:
						switch (next)
						{
							case '"':
								if (valueBeginIndex < index)
									quotedValue.Append(connectionString, valueBeginIndex, index - valueBeginIndex);
								yield return new KeyValuePair<string, string>(key, quotedValue.ToString());
								quotedValue.Length = 0;
								state = SCAN_BEGIN;
								break;
							case '\\':
								if (valueBeginIndex < index)
									quotedValue.Append(connectionString, valueBeginIndex, index - valueBeginIndex);
								state = SCAN_QUOTESLASH;
								break;
						}
						break;
					case SCAN_QUOTESLASH:
						if (next != '"' && next != '\\')
							quotedValue.Append('\\');
						quotedValue.Append(next);
						valueBeginIndex = index + 1;
						state = SCAN_QUOTED;
						break;
					default:
						throw new ERPException("invalid state: " + state);
				}
			}
			switch (state)
			{
				case SCAN_KEY_NAME:
					throw new ArgumentException("cannot end with key", nameof(connectionString));
				case SCAN_VALUE_LEXEME:
					yield return new KeyValuePair<string, string>(key, string.Empty);
					yield break;
				case SCAN_VALUE_STRING:
					yield return new KeyValuePair<string, string>(key, connectionString.Substring(valueBeginIndex, length - valueBeginIndex));
					yield break;
				case SCAN_QUOTED:
					throw new ArgumentException("cannot end inside quoted value", nameof(connectionString));
				case SCAN_QUOTESLASH:
					throw new ArgumentException("cannot end inside escape sequence", nameof(connectionString));
				default:
					throw new ERPException("invalid state: " + state);
				case SCAN_BEGIN:
					yield break;
			}
		}

		/// <summary>
		/// The following parameters may be specified in the connection string: https://help.sap.com/saphelp_nwpi71/helpdata/en/a9/a5418c4b134b079a52c7bdb9470a77/content.htm
		/// </summary>
		public void ParseConnectionString(string connectionString)
		{
			foreach (var pair in ToParameters(connectionString))
			{
				var value = pair.Value;
				switch (pair.Key)
				{
					case "SNC_MODE":
						if (SNCSettings == null)
							SNCSettings = new SNCSettings();
						SNCSettings.Enabled = "1".Equals(value, StringComparison.Ordinal);
						break;
					case "SNC_LIB":
						if (SNCSettings == null)
							SNCSettings = new SNCSettings();
						SNCSettings.LibraryPath = value;
						break;
					case "SNC_PARTNERNAME":
						if (SNCSettings == null)
							SNCSettings = new SNCSettings();
						SNCSettings.PartnerName = value;
						break;
					case "SNC_MYNAME":
						if (SNCSettings == null)
							SNCSettings = new SNCSettings();
						SNCSettings.OwnName = value;
						break;
					case "SNC_QOP":
						if (SNCSettings == null)
							SNCSettings = new SNCSettings();
						if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var qop))
						{
							SNCSettings.QualityOfProtection = (SNCQualityOfProtection)qop;
						}
						else
						{
							throw new InvalidParameterException("cannot parse SNC_QOP");
						}
						break;
					case "X509CERT":
						try
						{
							var bytes = Convert.FromBase64String(value);
							X509Certificate = new X509Certificate2(bytes);
						}
						catch
						{
							throw new InvalidParameterException("Cannot parse X509CERT");
						}
						break;
					case "USER":
						UserName = value;
						break;
					case "PASSWD":
						Password = value;
						break;
					case "LANG":
						Language = value;
						break;
					case "CLIENT":
						Client = value;
						break;
					case "MSHOST":
						MessageServer = value;
						UsesLoadBalancing = true;
						break;
					case "R3NAME":
						SID = value;
						break;
					case "GROUP":
						LogonGroup = value;
						break;
					case "ASHOST":
						Host = value;
						UsesLoadBalancing = false;
						break;
					case "SYSNR":
						if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var sysnr))
						{
							SystemNumber = sysnr;
						}
						else
						{
							throw new InvalidParameterException("cannot parse SYSNR");
						}
						break;
					case "USE_SAPGUI":
						UseGui = "1".Equals(value, StringComparison.Ordinal);
						break;
					case "TRACE":
						Logging = "1".Equals(value, StringComparison.Ordinal);
						break;
				}
			}
		}

		/// <summary>
		/// Obsolete. Use Open(connectionString) or connection.ConnectionString instead.
		/// </summary>
		/// <returns>The R/3-destination string.</returns>
		public string ToConnectionString()
		{
			return Classic.ClassicClient.MakeConnectionString(this, UsesLoadBalancing, null);
		}

		/// <summary>
		/// Obsolete. Use Open(connectionString) or connection.ConnectionString instead.
		/// </summary>
		public static void AppendToConnectionString(StringBuilder connectionStringBuilder, string parameterName, object parameterValue)
		{
			Classic.ClassicClient.AppendToConnectionString(connectionStringBuilder, parameterName, parameterValue);
		}

		public void Dispose()
		{
			var imp = implementation;
			if (imp == null)
				return;
			imp.Dispose();
			implementation = null;
		}
	}
}
