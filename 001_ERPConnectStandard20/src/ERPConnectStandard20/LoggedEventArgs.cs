using System;

namespace ERPConnect
{
	/// <summary>A simple message (or class name) about the logged object</summary>
	public sealed class LoggedEventArgs : EventArgs
	{
		/// <summary>
		/// Internal, so only this library creates these; message stored as given, even null.
		/// </summary>
		internal LoggedEventArgs(string message) { Message = message; }
		/// <summary>Text associated with the logged event.</summary>
		public string Message { get; private set; }
	}
}
