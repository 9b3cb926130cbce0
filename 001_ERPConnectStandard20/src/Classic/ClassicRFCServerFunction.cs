/*
 * Adapts an RFCServerFunction to the classic library: Execute passes the active call handle, the
 * encoding, and the function's tables and parameters to ClassicCallbackFunction, along with a
 * callback that raises the server's incoming-call event.
 */
using System;

namespace ERPConnect.Classic
{
	internal sealed class ClassicRFCServerFunction : IServerFunction
	{
		private readonly RFCServerFunction rfcServerFunction;

		internal ClassicRFCServerFunction(RFCServerFunction rfcServerFunction)
		{
			if (rfcServerFunction == null)
				throw new ArgumentNullException("rfcServerFunction");

			this.rfcServerFunction = rfcServerFunction;
		}

		void IServerFunction.Execute(RFCServer server)
		{
			ClassicCallbackFunction.ExecuteCallback(
				((ClassicRFCServer)server.Implementation).CallHandle, server.IsUnicode,
				this.rfcServerFunction.UseTRFC, server.SAPEncodingInfo,
				this.rfcServerFunction.Tables, this.rfcServerFunction.Imports,
				this.rfcServerFunction.Exports,
				() => server.FireIncomingCall(this.rfcServerFunction));
		}
	}
}
