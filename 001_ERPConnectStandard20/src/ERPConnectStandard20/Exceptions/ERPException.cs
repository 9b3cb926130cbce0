using System;

namespace ERPConnect
{
	/// <summary>
	/// The base of all exceptions ERPConnect throws.
	/// </summary>
	public class ERPException : Exception
	{
		public ERPException()
		{
		}

		public ERPException(string message) : base(message)
		{
		}

		public ERPException(string message, Exception innerException) : base(message, innerException)
		{
		}

		private string abapException = string.Empty;

		/// <summary>
		/// The ABAP exception (key) the function module raised; empty if none.
		/// </summary>
		public string ABAPException
		{
			get
			{
				return abapException;
			}
			protected set
			{
				abapException = value ?? string.Empty;
			}
		}
	}
}
