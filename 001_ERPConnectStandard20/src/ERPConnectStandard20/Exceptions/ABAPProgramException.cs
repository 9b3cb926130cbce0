using System;

namespace ERPConnect
{
	/// <summary>
	/// Thrown when the called function module raises an ABAP exception.
	/// </summary>
	public class ABAPProgramException : ERPException
	{
		public ABAPProgramException(string message, string abapException) : base(message)
		{
			ABAPException = abapException;
		}
	}
}
