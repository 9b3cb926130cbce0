using System;
using System.Globalization;
using System.Threading;

using ERPConnect.Classic;
using ERPConnect.NW;

namespace ERPConnect
{
	/// <summary>
	/// An RFC server registered at an SAP gateway: SAP calls the functions in <see cref="RegisteredFunctions"/>,
	/// and <see cref="IncomingCall"/> answers them.
	/// </summary>
	public class RFCServer
	{
		/// <summary>Handles an incoming call: read the function's imports, fill its exports and tables.</summary>
		public delegate void OnIncomingCall(RFCServer sender, RFCServerFunction function);

		/// <summary>Handles one step of a transactional call (tRFC) with id <see cref="LastTID"/>.</summary>
		/// <returns>true to go on (check: the transaction is new; commit/confirm: done).</returns>
		public delegate bool OnTransaction(RFCServer sender, string tid);

		/// <summary>Handles an exception thrown while a call was processed.</summary>
		public delegate void OnInternalException(RFCServer sender, Exception exception);

		/// <summary>Decides whether a call may run.</summary>
		public delegate void OnAuthorizing(RFCServer sender, AuthorizingEventArgs e);

		public event OnIncomingCall IncomingCall;

		public event OnInternalException InternalException;

		public event OnAuthorizing Authorizing;

		public event OnTransaction TRFCCheckTID;

		public event OnTransaction TRFCCommit;

		public event OnTransaction TRFCRollback;

		public event OnTransaction TRFCConfirm;

		/// <summary>
		/// Who calls what, for <see cref="Authorizing"/>; set <see cref="Authorized"/> to false to refuse the call.
		/// </summary>
		public class AuthorizingEventArgs : EventArgs
		{
			public AuthorizingEventArgs(string userName, string functionName, string programName, string hostName, string systemId, string systemNumber)
			{
				UserName = userName;
				FunctionName = functionName;
				ProgramName = programName;
				HostName = hostName;
				SystemId = systemId;
				SystemNumber = systemNumber;
			}

			public string UserName { get; }

			public string FunctionName { get; }

			public string ProgramName { get; }

			public string HostName { get; }

			public string SystemId { get; }

			public string SystemNumber { get; }

			public bool Authorized { get; set; } = true;
		}

		private readonly ManualResetEvent stopRequested = new ManualResetEvent(false);

		/// <summary>Set when the listener has ended.</summary>
		internal readonly ManualResetEvent stopped = new ManualResetEvent(true);

		private Thread listenerThread;

		/// <summary>The program id the server registers with at the gateway.</summary>
		public string ProgramID { get; set; } = string.Empty;

		public string GatewayHost { get; set; } = string.Empty;

		/// <summary>The gateway service, e.g. sapgw00.</summary>
		public string GatewayService { get; set; } = string.Empty;

		/// <summary>A connection string of the SAP library; if set, the properties above are ignored.</summary>
		public string ConnectionString { get; set; } = string.Empty;

		public ClientProtocol Protocol { get; set; } = ClientProtocol.RFC;

		public SNCSettings SNCSettings { get; set; } = new SNCSettings();

		/// <summary>Whether the calling SAP system is a Unicode system.</summary>
		public bool IsUnicode { get; set; } = true;

		/// <summary>Whether a non-Unicode partner sends its numbers big-endian.</summary>
		public bool NonUnicodeIsBigEndian { get; set; }

		/// <summary>Answer the IDoc inbound functions (IDOC_INBOUND_ASYNCHRONOUS, INBOUND_IDOC_PROCESS) without registering them.</summary>
		public bool CanReceiveIdocs { get; set; }

		public bool Logging { get; set; }

		public string LogDir { get; set; } = string.Empty;

		/// <summary>The id of the transaction (tRFC) being processed.</summary>
		public string LastTID { get; internal set; } = string.Empty;

		/// <summary>The character encoding of the current call.</summary>
		public SAPEncodingInfo SAPEncodingInfo { get; internal set; } = SAPEncodingInfo.DefaultLittleEndian;

		public RFCServerFunctionCollection RegisteredFunctions { get; } = new RFCServerFunctionCollection();

		/// <summary>Whether the server is listening.</summary>
		public bool IsRunning
		{
			get { return !stopped.WaitOne(0, false); }
		}

		internal WaitHandle StopRequested
		{
			get { return stopRequested; }
		}

		internal IServer Implementation { get; private set; }

		/// <summary>
		/// Registers the server at the gateway and listens for calls on a background thread. Licence-checked like <see cref="R3Connection.Open()"/>.
		/// </summary>
		public void Start()
		{
			if (IsRunning)
				throw new InvalidOperationException("the server is running");
			if (!LIC.IsValid())
				throw new ERPException("Licence is not valid");
			StartListener();
		}

		/// <summary>
		/// Registers at the gateway through the library of <see cref="Protocol"/> and listens on a background thread.
		/// </summary>
		internal void StartListener()
		{
			switch (Protocol)
			{
				case ClientProtocol.RFC:
					Implementation = new ClassicRFCServer(this);
					break;
				case ClientProtocol.NWRFC:
					Implementation = new NwServer(this);
					break;
				default:
					throw new NotSupportedException();
			}
			Implementation.Register();

			stopRequested.Reset();
			stopped.Reset();
			listenerThread = new Thread(Listen) { IsBackground = true, Name = "RFCServer " + ProgramID };
			listenerThread.Start();
		}

		private void Listen()
		{
			try
			{
				Implementation.Listen();
			}
			catch (Exception exception)
			{
				FireInternalException(exception);
			}
			finally
			{
				stopped.Set();
			}
		}

		/// <summary>
		/// Stops listening and closes the connection to the gateway.
		/// </summary>
		public void Stop()
		{
			stopRequested.Set();
			stopped.WaitOne();
			Implementation?.CloseConnection();
		}

		internal void Log(string message)
		{
			if (Logging)
				Global.AppendLogEntry(message, LogDir);
		}

		internal void Log(string message, params object[] arguments)
		{
			if (Logging)
				Log(string.Format(CultureInfo.InvariantCulture, message, arguments));
		}

		/// <summary>
		/// The function for a call: a registered one, or an IDoc inbound function if <see cref="CanReceiveIdocs"/>.
		/// RFC_PING is answered without a function (<paramref name="ignoreCall"/>).
		/// </summary>
		internal RFCServerFunction FindFunction(string functionName, out bool ignoreCall)
		{
			ignoreCall = false;
			string name = (functionName ?? string.Empty).Trim().ToUpperInvariant();
			if (RegisteredFunctions.TryGetValue(name, out RFCServerFunction function))
				return function;
			if (CanReceiveIdocs && name == "IDOC_INBOUND_ASYNCHRONOUS")
				return RFCServerFunction.CreateIdocInboundAsynchronous(IsUnicode);
			if (CanReceiveIdocs && name == "INBOUND_IDOC_PROCESS")
				return RFCServerFunction.CreateInboundIdocProcess(IsUnicode);
			ignoreCall = name == "RFC_PING";
			return null;
		}

		/// <summary>
		/// Authorizes the call and executes the function through the library.
		/// </summary>
		internal void ProcessFunctionCall(RFCServerFunction function)
		{
			var authorizing = Authorizing;
			if (authorizing != null)
			{
				var args = Implementation.CreateAuthorizingEventArgs();
				authorizing(this, args);
				if (!args.Authorized)
					throw new RFCServerException("NOT_AUTHORIZED");
			}
			function.Execute(this);
		}

		/// <summary>
		/// Raises <see cref="IncomingCall"/> for the received function (logged before and after).
		/// </summary>
		internal void FireIncomingCall(RFCServerFunction function)
		{
			function.LogPreExecute(this);
			IncomingCall?.Invoke(this, function);
			function.LogPostExecute(this);
		}

		internal void FireInternalException(Exception exception)
		{
			Log("Exception: " + exception);
			InternalException?.Invoke(this, exception);
		}

		internal bool FireTRFCCheckTID()
		{
			return TRFCCheckTID?.Invoke(this, LastTID) ?? true;
		}

		internal bool FireTRFCCommit()
		{
			return TRFCCommit?.Invoke(this, LastTID) ?? true;
		}

		internal void FireTRFCRollback()
		{
			TRFCRollback?.Invoke(this, LastTID);
		}

		internal bool FireTRFCConfirm()
		{
			return TRFCConfirm?.Invoke(this, LastTID) ?? true;
		}
	}
}
