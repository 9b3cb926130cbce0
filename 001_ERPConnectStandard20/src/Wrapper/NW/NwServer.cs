using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace ERPConnect.NW
{
	/// <summary>
	/// The NetWeaver RFC library part of an <see cref="RFCServer"/>: registers at the gateway, dispatches calls
	/// through one generic server function and answers the tRFC steps.
	/// </summary>
	internal sealed class NwServer : IServer
	{
		private static readonly object serversLock = new object();
		private static readonly Dictionary<IntPtr, NwServer> servers = new Dictionary<IntPtr, NwServer>();
		private static readonly RFC_SERVER_FUNCTION serverFunction = HandleCall;
		private static readonly RFC_FUNC_DESC_CALLBACK descriptionCallback = DescribeFunction;
		private static readonly RfcTransactionHandler checkHandler = (handle, tid) => OnTransaction(handle, tid, s => s.FireTRFCCheckTID() ? RFC_RC.RFC_OK : RFC_RC.RFC_EXECUTED);
		private static readonly RfcTransactionHandler commitHandler = (handle, tid) => OnTransaction(handle, tid, s => s.FireTRFCCommit() ? RFC_RC.RFC_OK : RFC_RC.RFC_EXTERNAL_FAILURE);
		private static readonly RfcTransactionHandler rollbackHandler = (handle, tid) => OnTransaction(handle, tid, s => { s.FireTRFCRollback(); return RFC_RC.RFC_OK; });
		private static readonly RfcTransactionHandler confirmHandler = (handle, tid) => OnTransaction(handle, tid, s => s.FireTRFCConfirm() ? RFC_RC.RFC_OK : RFC_RC.RFC_EXTERNAL_FAILURE);
		private static bool handlersInstalled;

		private readonly RFCServer rfcServer;
		private readonly Dictionary<string, IntPtr> descriptions = new Dictionary<string, IntPtr>(StringComparer.Ordinal);
		private readonly List<IntPtr> types = new List<IntPtr>();
		private IntPtr handle;
		private RFC_ATTRIBUTES callAttributes;
		private string callFunctionName;

		internal NwServer(RFCServer rfcServer)
		{
			this.rfcServer = rfcServer ?? throw new ArgumentNullException(nameof(rfcServer));
		}

		/// <summary>The function handle of the call being processed.</summary>
		internal IntPtr CallFunctionHandle { get; private set; }

		private RFC_CONNECTION_PARAMETER[] MakeParameters()
		{
			var parameters = new List<RFC_CONNECTION_PARAMETER>();
			if (!string.IsNullOrEmpty(rfcServer.ConnectionString))
			{
				foreach (var pair in R3Connection.ToParameters(rfcServer.ConnectionString))
					parameters.Add(new RFC_CONNECTION_PARAMETER(pair.Key, pair.Value));
				return parameters.ToArray();
			}
			parameters.Add(new RFC_CONNECTION_PARAMETER("PROGRAM_ID", rfcServer.ProgramID));
			parameters.Add(new RFC_CONNECTION_PARAMETER("GWHOST", rfcServer.GatewayHost));
			parameters.Add(new RFC_CONNECTION_PARAMETER("GWSERV", rfcServer.GatewayService));
			var snc = rfcServer.SNCSettings;
			if (snc != null && snc.Enabled)
			{
				parameters.Add(new RFC_CONNECTION_PARAMETER("SNC_MODE", "1"));
				parameters.Add(new RFC_CONNECTION_PARAMETER("SNC_QOP", ((int)snc.QualityOfProtection).ToString(CultureInfo.InvariantCulture)));
				if (!string.IsNullOrEmpty(snc.OwnName))
					parameters.Add(new RFC_CONNECTION_PARAMETER("SNC_MYNAME", snc.OwnName));
				string library = snc.GetLibraryPath();
				if (!string.IsNullOrEmpty(library))
					parameters.Add(new RFC_CONNECTION_PARAMETER("SNC_LIB", library));
			}
			if (rfcServer.Logging)
				parameters.Add(new RFC_CONNECTION_PARAMETER("TRACE", "1"));
			return parameters.ToArray();
		}

		void IServer.Register()
		{
			lock (serversLock)
			{
				if (!handlersInstalled)
				{
					NwApi.SetServerFunction(serverFunction, descriptionCallback);
					NwApi.SetTransactionHandlers(checkHandler, commitHandler, rollbackHandler, confirmHandler);
					handlersInstalled = true;
				}
				handle = NwApi.Register(MakeParameters());
				servers[handle] = this;
			}
			rfcServer.Log("Registered, handle {0}", handle);
		}

		void IServer.Listen()
		{
			while (!rfcServer.StopRequested.WaitOne(0, false))
			{
				NwApi.CheckAndDispatchIncomingCall(handle);
				Thread.Sleep(NwApi.RequestWaitTime);
			}
		}

		RFCServer.AuthorizingEventArgs IServer.CreateAuthorizingEventArgs()
		{
			return new RFCServer.AuthorizingEventArgs(
				callAttributes.user?.ToUpperInvariant().TrimEnd(), callFunctionName,
				callAttributes.progName?.ToUpperInvariant().TrimEnd(), callAttributes.partnerHost?.TrimEnd(),
				callAttributes.sysId?.ToUpperInvariant().TrimEnd(), callAttributes.sysNumber?.TrimEnd());
		}

		void IServer.CloseConnection()
		{
			lock (serversLock)
			{
				servers.Remove(handle);
				NwApi.Disconnect(ref handle);
				foreach (IntPtr description in descriptions.Values)
				{
					IntPtr toFree = description;
					NwApi.FreeFunctionDescription(ref toFree);
				}
				descriptions.Clear();
				NwApi.FreeTypes(types.ToArray());
				types.Clear();
			}
		}

		private static NwServer Find(IntPtr rfcHandle)
		{
			lock (serversLock)
			{
				if (servers.TryGetValue(rfcHandle, out NwServer server))
					return server;
				foreach (NwServer any in servers.Values)
					return any;
				return null;
			}
		}

		private static RFC_RC DescribeFunction(string functionName, RFC_ATTRIBUTES attributes, ref IntPtr funcDescHandle)
		{
			lock (serversLock)
			{
				foreach (NwServer server in servers.Values)
				{
					RFCServerFunction function = server.rfcServer.FindFunction(functionName, out bool ignoreCall);
					if (function == null)
						continue;
					if (!server.descriptions.TryGetValue(function.FunctionName, out IntPtr description))
					{
						description = NwServerFunction.MakeDescription(function, out IntPtr[] functionTypes);
						server.types.AddRange(functionTypes);
						server.descriptions[function.FunctionName] = description;
					}
					funcDescHandle = description;
					return RFC_RC.RFC_OK;
				}
			}
			return RFC_RC.RFC_NOT_FOUND;
		}

		private static RFC_RC HandleCall(IntPtr rfcHandle, IntPtr funcHandle, ref RFC_ERROR_INFO errorInfo)
		{
			NwServer server = Find(rfcHandle);
			if (server == null)
				return RFC_RC.RFC_NOT_FOUND;
			RFCServer rfcServer = server.rfcServer;
			try
			{
				server.callFunctionName = NwApi.GetFunctionName(NwApi.DescribeFunction(funcHandle)).TrimEnd('\0', ' ');
				server.callAttributes = NwApi.GetAttributes(rfcHandle);
				rfcServer.SAPEncodingInfo = SAPEncodingInfo.Create(server.callAttributes.partnerCodepage, rfcServer.NonUnicodeIsBigEndian);
				rfcServer.Log("Function '{0}' called", server.callFunctionName);
				RFCServerFunction function = rfcServer.FindFunction(server.callFunctionName, out bool ignoreCall);
				if (function == null)
				{
					if (ignoreCall)
						return RFC_RC.RFC_OK;
					errorInfo.code = RFC_RC.RFC_NOT_FOUND;
					errorInfo.message = "Function " + server.callFunctionName + " not found";
					return RFC_RC.RFC_NOT_FOUND;
				}
				server.CallFunctionHandle = funcHandle;
				rfcServer.ProcessFunctionCall(function);
				return RFC_RC.RFC_OK;
			}
			catch (RFCServerException exception)
			{
				errorInfo.code = RFC_RC.RFC_ABAP_EXCEPTION;
				errorInfo.group = RFC_ERROR_GROUP.ABAP_APPLICATION_FAILURE;
				errorInfo.key = exception.ABAPException;
				return RFC_RC.RFC_ABAP_EXCEPTION;
			}
			catch (Exception exception)
			{
				rfcServer.FireInternalException(exception);
				errorInfo.code = RFC_RC.RFC_EXTERNAL_FAILURE;
				errorInfo.group = RFC_ERROR_GROUP.EXTERNAL_APPLICATION_FAILURE;
				errorInfo.message = exception.Message;
				return RFC_RC.RFC_EXTERNAL_FAILURE;
			}
			finally
			{
				server.CallFunctionHandle = IntPtr.Zero;
			}
		}

		private static RFC_RC OnTransaction(IntPtr rfcHandle, string tid, Func<RFCServer, RFC_RC> step)
		{
			NwServer server = Find(rfcHandle);
			if (server == null)
				return RFC_RC.RFC_EXTERNAL_FAILURE;
			try
			{
				server.rfcServer.LastTID = tid;
				return step(server.rfcServer);
			}
			catch (Exception exception)
			{
				server.rfcServer.FireInternalException(exception);
				return RFC_RC.RFC_EXTERNAL_FAILURE;
			}
		}
	}
}
