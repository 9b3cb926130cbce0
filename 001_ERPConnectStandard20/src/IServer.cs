namespace ERPConnect
{
	/// <summary>
	/// The library-specific part of an <see cref="RFCServer"/> (classic or NetWeaver RFC library).
	/// </summary>
	internal interface IServer
	{
		/// <summary>Registers the server at the SAP gateway (if the library needs it before listening).</summary>
		void Register();

		/// <summary>Receives and dispatches calls until the server is asked to stop.</summary>
		void Listen();

		/// <summary>The authorization data of the call being processed.</summary>
		RFCServer.AuthorizingEventArgs CreateAuthorizingEventArgs();

		void CloseConnection();
	}
}
