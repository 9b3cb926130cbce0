using System;

namespace ERPConnect
{
	/// <summary>
	/// Thrown in an <see cref="RFCServer.IncomingCall"/> handler to answer the call with an ABAP exception.
	/// </summary>
	public class RFCServerException : ERPException
	{
		/// <param name="abapException">The ABAP exception SAP receives (one of the function module's exceptions).</param>
		public RFCServerException(string abapException) : base(abapException)
		{
			ABAPException = abapException;
		}
	}
}
