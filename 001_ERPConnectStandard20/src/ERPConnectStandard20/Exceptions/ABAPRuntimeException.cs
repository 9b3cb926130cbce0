using System;

namespace ERPConnect
{
	/// <summary>
	/// Thrown when the called function module ends with an ABAP runtime error (short dump).
	/// </summary>
	public class ABAPRuntimeException : ERPException
	{
		public ABAPRuntimeException(string message, string abapException, string description) : base(message)
		{
			ABAPException = abapException;
			Description = description;
		}

		/// <summary>
		/// The text of the runtime error.
		/// </summary>
		public string Description { get; }
	}
}
