using System;

namespace ERPConnect
{
	/// <summary>
	/// Thrown when the SAP RFC library cannot be loaded.
	/// </summary>
	public class RfcLibraryException : ERPException
	{
		public RfcLibraryException(string message) : base(message)
		{
		}

		public RfcLibraryException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
