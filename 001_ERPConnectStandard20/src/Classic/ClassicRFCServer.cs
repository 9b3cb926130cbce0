/*
 * Serves incoming RFC calls through the classic RFC library. A static constructor registers
 * process-wide callbacks for transactional (tRFC) calls, and each listening thread stores its
 * listener in a thread-static field so those static callbacks can find the owning server. For each
 * call, ProcessFunctionCall loads the connection attributes, aligns the code page, resolves the
 * function name and hands the function to the parent RFCServer, reporting failures back as ABAP
 * exceptions. A tRFC transaction runs as CheckTID, then the call, then Commit or Rollback, with
 * callLock held by the thread across the whole sequence; ConfirmTID runs outside it. A listener
 * count sets the parent's stopped event once it drops to zero.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;

namespace ERPConnect.Classic
{
	internal sealed class ClassicRFCServer : IServer
	{
		#region Global callbacks and variables
		/// <summary>
		/// Kept in static fields so the delegates stay referenced for as long as the type lives,
		/// since the registration below happens once for the whole process.
		/// </summary>
		private static readonly RFCAPI.RFC_ON_CHECK_TID rfcOnCheckTidCaller;
		private static readonly RFCAPI.RFC_ON_COMMIT rfcOnCommitCaller;
		private static readonly RFCAPI.RFC_ON_CONFIRM_TID rfcOnConfirmCaller;
		private static readonly RFCAPI.RFC_ON_ROLLBACK rfcOnRollbackCaller;
		internal static readonly RFCAPI.RFC_ONCALL processFunctionCallCaller;

		/// <summary>
		/// Runs once per process, so every instance shares these callbacks; each callback resolves
		/// its instance through the thread-static listener.
		/// </summary>
		static ClassicRFCServer()
		{
			rfcOnCheckTidCaller = CheckTID;
			rfcOnCommitCaller = Commit;
			rfcOnConfirmCaller = ConfirmTID;
			rfcOnRollbackCaller = Rollback;
			processFunctionCallCaller = ProcessTRfcCall;
			RFCAPI.InstallTransactionControl(
				rfcOnCheckTidCaller,
				rfcOnCommitCaller,
				rfcOnRollbackCaller,
				rfcOnConfirmCaller);
			RFCAPI.InstallGlobalCallback(processFunctionCallCaller);
		}
		#endregion

		internal readonly RFCServer rfcServer;
		internal readonly string connectionString;
		private Encoding apiEncoding = Encoding.Default;
		private object listenerLock = new object();
		/// <summary>
		/// Starts at 1, so the stopped event is set only after RemoveListener has been called once
		/// more than AddListener.
		/// </summary>
		private int listenerCount = 1;
		/// <summary>
		/// Held by ProcessFunctionCall, and also from CheckTID through Commit or Rollback;
		/// ProcessFunctionCall re-enters it on the same thread, which Monitor allows.
		/// </summary>
		private object callLock = new object();

		internal ClassicRFCServer(RFCServer parent)
		{
			if (parent == null)
				throw new ArgumentNullException("parent");

			this.rfcServer = parent;
			// Without an explicit connection string, one is built from the program ID, gateway
			// host and gateway service. For example, ID PRG1, host gw01 and service sapgw00 give
			// "-aPRG1 -ggw01 -xsapgw00", to which SNC and trace options may be appended.
			if (string.IsNullOrEmpty(this.rfcServer.ConnectionString))
			{
				this.connectionString = string.Format(CultureInfo.InvariantCulture,
					"-a{0} -g{1} -x{2}", this.rfcServer.ProgramID,
					this.rfcServer.GatewayHost, this.rfcServer.GatewayService);

				SNCSettings sncSettings = this.rfcServer.SNCSettings;
				if (sncSettings != null && sncSettings.Enabled)
				{
					string libraryPath;
					// With no library path given, the default library name depends on the SNC
					// mechanism and on process bitness, where an IntPtr.Size of 8 means a 64-bit
					// process.
					if (string.IsNullOrEmpty(sncSettings.LibraryPath))
					{
						if (sncSettings.Mechanism == SNCMechanism.Kerberos5)
							libraryPath = IntPtr.Size == 8 ? "GX64KRB5.DLL" : "GSSKRB5.DLL";
						else
							libraryPath = IntPtr.Size == 8 ? "GX64NTLM.DLL" : "GSSNTLM.DLL";
					}
					else
						libraryPath = sncSettings.LibraryPath;

					this.connectionString += " -L\"" + libraryPath + "\"";

					string serverName = this.rfcServer.SNCSettings.OwnName;
					if (!string.IsNullOrEmpty(serverName))
						this.connectionString += " -S" + serverName;
				}

				if(this.rfcServer.Logging)
					this.connectionString += " -t";
			}
			else
				this.connectionString = this.rfcServer.ConnectionString;
		}

		#region Listener implementation
		internal uint CallHandle
		{
			get { return this.callHandle; }
		}

		/// <summary>
		/// One listener per thread: Listen sets it for the duration of its loop, and the static
		/// callbacks read it. They therefore work only when invoked on a listening thread;
		/// elsewhere listener is null and they throw NullReferenceException.
		/// </summary>
		[ThreadStatic]
		static ClassicListener listener;

		/// <summary>
		/// Writes every connection attribute through the parent's log as one comma-separated line
		/// of name: 'value' pairs.
		/// </summary>
		private void LogAttributes(RFC_ATTRIBUTES connectionAttributes)
		{
			StringBuilder builder = new StringBuilder(1024);
			builder.AppendFormat("client: '{0}'", connectionAttributes.client);
			builder.AppendFormat(",CPIC_convid: '{0}'", connectionAttributes.CPIC_convid);
			builder.AppendFormat(",dest: '{0}'", connectionAttributes.dest);
			builder.AppendFormat(",ISO_language: '{0}'", connectionAttributes.ISO_language);
			builder.AppendFormat(",kernel_rel: '{0}'", connectionAttributes.kernel_rel);
			builder.AppendFormat(",language: '{0}'", connectionAttributes.language);
			builder.AppendFormat(",own_codepage: '{0}'", connectionAttributes.own_codepage);
			builder.AppendFormat(",own_codepage_pcs: '{0}'", connectionAttributes.own_codepage_pcs);
			builder.AppendFormat(",own_host: '{0}'", connectionAttributes.own_host);
			builder.AppendFormat(",own_rel: '{0}'", connectionAttributes.own_rel);
			builder.AppendFormat(",own_type: '{0}'", connectionAttributes.own_type);
			builder.AppendFormat(",partner_codepage: '{0}'", connectionAttributes.partner_codepage);
			builder.AppendFormat(",partner_host: '{0}'", connectionAttributes.partner_host);
			builder.AppendFormat(",partner_rel: '{0}'", connectionAttributes.partner_rel);
			builder.AppendFormat(",partner_type: '{0}'", connectionAttributes.partner_type);
			builder.AppendFormat(",password_sate: '{0}'", connectionAttributes.password_sate);
			builder.AppendFormat(",pcs: '{0}'", connectionAttributes.pcs);
			builder.AppendFormat(",progname: '{0}'", connectionAttributes.progname);
			builder.AppendFormat(",real_partner_codepage: '{0}'", connectionAttributes.real_partner_codepage);
			builder.AppendFormat(",reserved: '{0}'", connectionAttributes.reserved);
			builder.AppendFormat(",rfc_role: '{0}'", connectionAttributes.rfc_role);
			builder.AppendFormat(",sysid: '{0}'", connectionAttributes.sysid);
			builder.AppendFormat(",systnr: '{0}'", connectionAttributes.systnr);
			builder.AppendFormat(",trace: '{0}'", connectionAttributes.trace);
			builder.AppendFormat(",user: '{0}'", connectionAttributes.user);
			this.Log(builder.ToString());
		}

		internal void Log(string message, params object[] arguments)
		{
			this.rfcServer.Log(message, arguments);
		}

		private void Log(string message)
		{
			this.rfcServer.Log(message);
		}

		/// <summary>
		/// Picks the code page for the current call and applies it to both the parent's
		/// SAPEncodingInfo and the native handle. partner_codepage is tried first; a Unicode server
		/// that finds a one-byte code page there falls back to real_partner_codepage.
		/// </summary>
		private void AdjustCodepage()
		{
			string codepage = this.callAttributes.partner_codepage;
			SAPEncodingInfo encodingInfo = SAPEncodingInfo.Create(codepage,
				this.rfcServer.NonUnicodeIsBigEndian);

			//HACK: Some backends erroneously specify a one-byte code page as the partner codepage.
			// So we use the REAL_PARTNER_CODEPAGE parameter instead.
			// This does *not* apply to one-byte codepages, where partner_codepage must be used.
			if (this.rfcServer.IsUnicode && !encodingInfo.TwoBytesPerCharacter)
			{
				codepage = this.callAttributes.real_partner_codepage;
				encodingInfo = SAPEncodingInfo.Create(codepage,
					this.rfcServer.NonUnicodeIsBigEndian);
			}

			this.rfcServer.SAPEncodingInfo = encodingInfo;

			// The handle receives the same code page string that produced SAPEncodingInfo; for
			// two-byte code pages apiEncoding keeps its previous value, initially
			// Encoding.Default.
			RFCAPI.SetCodepage(this.callHandle, codepage);

			//Set the .NET encoding that matches the new SAP codepage.
			//
			//When we send the customer codepages 1100 to 1115 to SAP via RfcSetCodepage,
			//the RFC lib decides that the machine has switched to Unicode. Correspondingly, it
			//puts codepage 4102 (OLD_RFC_CODEPAGE_UNICODE) into RFC_CONNECTION_ATTRIBUTES.PARTNER_CODEPAGE.
			//This is obviously wrong, since it would prevent applications from using the old customer
			//codepages.
			if (!this.rfcServer.SAPEncodingInfo.TwoBytesPerCharacter)
			{
				//one-byte codepage
				this.apiEncoding = this.rfcServer.SAPEncodingInfo.GetEncoding();
			}
		}

		/// <summary>
		/// A null or empty name marks a tRFC call, whose function name is read from the handle.
		/// Returns RFC_NOT_FOUND for an unknown function that is not ignored and RFC_FAILURE for an
		/// RFCServerException. It returns RFC_OK otherwise, including after any other exception,
		/// which is raised to the caller and passed to FireInternalException.
		/// </summary>
		internal RFC_RC ProcessFunctionCall(uint handle, string name)
		{
			bool isTrfc = string.IsNullOrEmpty(name);

			lock (this.callLock)
			{
				// callHandle, callAttributes and functionName are per-call instance state read by
				// ClassicRFCServerFunction and CreateAuthorizingEventArgs; the finally block
				// resets callHandle to 0 on every exit.
				this.callHandle = handle;
				this.Log("Processing call for handle {0}", this.callHandle);

			try
			{
				this.callAttributes = RFCAPI.GetConnectionAttributes(this.callHandle);
				this.LogAttributes(this.callAttributes);

				// Must follow GetConnectionAttributes, because it reads the code pages from
				// callAttributes.
				this.AdjustCodepage();

				if (isTrfc)
				{
					bool commError, systemError;
					this.functionName = RFCAPI.ReceiveFunctionName(this.callHandle,
						out commError, out systemError);
					if (commError || systemError)
						throw new ERPException("Error while receiving function name");

					this.Log("Function '{0}' called (tRFC)", this.functionName);
				}
				else
					this.functionName = name;

				bool ignoreCall;
					// A null function with ignoreCall set is passed to IgnoreCall and answered
					// with RFC_OK; without ignoreCall, the call is aborted with a "not found"
					// message.
					RFCServerFunction function = this.rfcServer.FindFunction(this.functionName, out ignoreCall);

				if (function == null)
				{
					if (ignoreCall)
					{
						RFCAPI.IgnoreCall(this.callHandle);
						return RFC_RC.RFC_OK;
					}
					else
					{
						NativeMethods.RfcAbort(this.callHandle,
							string.Format("Function {0} not found", this.functionName));
						return RFC_RC.RFC_NOT_FOUND;
					}
				}
				else
					this.rfcServer.ProcessFunctionCall(function);
			}
			catch(RFCServerException exc)
			{
				// RaiseException still sees the live handle here, because the finally block that
				// clears callHandle runs after the catch.
				this.Log("RFCServerException: '{0}'", exc.ABAPException);
				this.RaiseException(exc.ABAPException, isTrfc);
				return RFC_RC.RFC_FAILURE;
			}
			catch(Exception exc)
			{
				this.RaiseException(exc.Message, isTrfc);
				this.rfcServer.FireInternalException(exc);
			}
			finally
			{
				this.callHandle = 0;
			}
			return RFC_RC.RFC_OK;
			}	// lock
		}

		/// <summary>Checks whether the transaction with Id <c>tid</c> has already been executed.</summary>
		/// <returns>0, if the tid is unknown; non-zero otherwise</returns>
		private static int CheckTID(string tid)
		{
			// Once a stop is requested, the TID is reported as already known (1) and no lock is
			// taken.
			ClassicRFCServer server = listener.server;
			if (server.rfcServer.StopRequested.WaitOne(0, false))
				return 1;
			// Entered here but released in Commit or Rollback, or below when the TID is already
			// known or the handler throws, so the lock spans the whole transaction on this thread.
			Monitor.Enter(server.callLock);	//see comment on Commit()

			try
			{
				server.Log("CheckTID: '{0}'", tid);
				server.rfcServer.LastTID = tid;
				bool unknown = server.rfcServer.FireTRFCCheckTID();
				if (!unknown)
					Monitor.Exit(server.callLock);	//no commit or rollback follows in this case
				return unknown ? 0 : 1;
			}
			catch
			{
				//no commit or rollback follows in this case
				Monitor.Exit(server.callLock);
				throw;
			}
		}

		/// <summary>
		/// Global tRFC entry point: passes a null name so ProcessFunctionCall reads the function
		/// name from the handle, and refuses with RFC_FAILURE once a stop is requested.
		/// </summary>
		private static RFC_RC ProcessTRfcCall(uint handle)
		{
			ClassicRFCServer server = listener.server;
			if (server.rfcServer.StopRequested.WaitOne(0, false))
				return RFC_RC.RFC_FAILURE;

			return server.ProcessFunctionCall(handle, null);
		}

		/// <summary>Commits the currently processed transaction with Id <c>tid</c>. Must be called after CheckTID returned 0 and ProcessTRfcCall was executed</summary>
		/// <returns>0, if the function call could be committed successfully; non-zero otherwise</returns>
		private static int Commit(string tid)
		{
			ClassicRFCServer server = listener.server;
			try
			{
				server.Log("Commit: '{0}'", tid);
				server.rfcServer.LastTID = tid;
				// A true result from FireTRFCCommit maps to 0; the finally block releases the lock
				// CheckTID took, whatever the outcome.
				return server.rfcServer.FireTRFCCommit() ? 0 : 1;
			}
			finally
			{
				Monitor.Exit(server.callLock);
			}
		}

		/// <summary>Rolls back the currently processed transaction with Id <c>tid</c>. Must be called after CheckTID returned 0 and ProcessTRfcCall was executed</summary>
		private static void Rollback(string tid)
		{
			ClassicRFCServer server = listener.server;

			try
			{
				server.Log("Rollback: '{0}'", tid);
				server.rfcServer.LastTID = tid;
				server.rfcServer.FireTRFCRollback();
			}
			finally
			{
				Monitor.Exit(server.callLock);
			}
		}

		/// <summary>Confirms whether the changes made in transaction <c>tid</c> have been committed or rolled back. Must be called after Commit or Rollback</summary>
		/// <returns>non-zero if the transaction has been committed or rolled back</returns>
		private static int ConfirmTID(string tid)
		{
			ClassicRFCServer server = listener.server;

		//does not belong to the protected block, because ConfirmTRFC is made with a different tid
			server.Log("ConfirmTID: '{0}'", tid);
			server.rfcServer.LastTID = tid;
			// True from FireTRFCConfirm yields 0, false yields 1.
			if (!server.rfcServer.FireTRFCConfirm())
				return 1;
			
			return 0;
		}

		internal void AddListener()
		{
			lock (this.listenerLock)
				checked { this.listenerCount++; }
		}

		internal void RemoveListener()
		{
			lock (this.listenerLock)
			{
				checked { this.listenerCount--; }
				// Only the transition to exactly zero sets the stopped event; checked arithmetic
				// throws OverflowException instead of wrapping.
				if (this.listenerCount == 0)
					this.rfcServer.stopped.Set();
			}
		}

		/// <summary>
		/// Creates this thread's listener and runs its loop, then disposes it and clears the
		/// thread-static field even if the loop throws. If creation fails, the listener count is
		/// decremented before rethrowing.
		/// </summary>
		void IServer.Listen()
		{
			try
			{
				listener = ClassicListener.New(this);
			}
			catch
			{
				this.RemoveListener();
				throw;
			}

			try
			{
				listener.Listen();
			}
			finally
			{
				listener.Dispose();
				listener = null;
			}
		}

		private uint callHandle;
		private string functionName;

		private RFC_ATTRIBUTES callAttributes;

		/// <summary>
		/// tRFC failures are raised as ABAP runtime exceptions and other calls' failures as ABAP
		/// program exceptions, both on the current callHandle.
		/// </summary>
		private void RaiseException(string message, bool isTrfc)
		{
			if (isTrfc)
				RFCAPI.RaiseAbapRuntimeException(this.callHandle, message);
			else
				RFCAPI.RaiseAbapProgramException(this.callHandle, message);
		}
		#endregion

		/// <summary>
		/// Built from the current call's attributes, so it is meaningful only while
		/// ProcessFunctionCall has loaded them. User, program name and system ID are upper-cased
		/// invariantly and right-trimmed, so "user01  " becomes "USER01"; host and system number
		/// are only right-trimmed.
		/// </summary>
		RFCServer.AuthorizingEventArgs IServer.CreateAuthorizingEventArgs()
		{
			string username = this.callAttributes.user;
			if (username != null)
				username = username.ToUpperInvariant().TrimEnd();

			string progname = this.callAttributes.progname;
			if (progname != null)
				progname = progname.ToUpperInvariant().TrimEnd();

			string hostname = this.callAttributes.partner_host;
			if (hostname != null)
				hostname = hostname.TrimEnd();

			string sysId = this.callAttributes.sysid;
			if (sysId != null)
				sysId = sysId.ToUpperInvariant().TrimEnd();

			string sysNr = this.callAttributes.systnr;
			if (sysNr != null)
				sysNr = sysNr.TrimEnd();

			return new RFCServer.AuthorizingEventArgs(
				username, this.functionName, progname,
				hostname, sysId, sysNr);
		}

		void IServer.Register()
		{
		}

		void IServer.CloseConnection()
		{
		}
	}
}
