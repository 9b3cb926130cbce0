using System;

namespace ERPConnect
{
	/// <summary>
	/// Thrown when the communication with the SAP system fails.
	/// </summary>
	public class CommunicationException : ERPException
	{
		public CommunicationException(string message) : base(message)
		{
		}

		public CommunicationException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
