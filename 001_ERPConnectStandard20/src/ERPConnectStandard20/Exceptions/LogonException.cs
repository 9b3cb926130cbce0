using System;

namespace ERPConnect
{
	/// <summary>
	/// Thrown when the logon to the SAP system fails.
	/// </summary>
	public class LogonException : ERPException
	{
		public LogonException(string message) : base(message)
		{
		}

		public LogonException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
