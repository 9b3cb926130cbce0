using System;

namespace ERPConnect
{
	/// <summary>
	/// Thrown when the SAP user lacks the authority for a call (RFC_NO_AUTHORITY).
	/// </summary>
	public class NoAuthorityException : ERPException
	{
		public NoAuthorityException(ABAPRuntimeException innerException) : base(innerException.Message, innerException)
		{
			ABAPException = innerException.ABAPException;
		}
	}
}
