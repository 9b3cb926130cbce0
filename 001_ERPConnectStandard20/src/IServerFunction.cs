namespace ERPConnect
{
	/// <summary>
	/// The library-specific execution of an <see cref="RFCServerFunction"/>: receive the imports and tables,
	/// let the server raise its IncomingCall, send back the exports and tables.
	/// </summary>
	internal interface IServerFunction
	{
		void Execute(RFCServer server);
	}
}
