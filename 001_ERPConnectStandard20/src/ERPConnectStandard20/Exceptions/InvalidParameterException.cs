using System;

namespace ERPConnect
{
	/// <summary>
	/// Thrown when a connection or call parameter is invalid.
	/// </summary>
	public class InvalidParameterException : ERPException
	{
		public InvalidParameterException(string message) : base(message)
		{
		}

		public InvalidParameterException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
