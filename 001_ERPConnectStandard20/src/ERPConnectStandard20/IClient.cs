using System;

namespace ERPConnect
{
	/// <summary>
	/// A connection to an SAP system over one of the SAP RFC libraries (see <see cref="ClientProtocol"/>).
	/// </summary>
	internal interface IClient : IDisposable
	{
		/// <summary>Logs on with a connection string of the SAP library.</summary>
		void Connect(string connectionString);

		/// <summary>Logs on with the properties of the connection.</summary>
		void Connect(bool useLoadBalancing);

		/// <summary>Logs on with the properties of the connection and an SSO2 ticket.</summary>
		void Connect(bool useLoadBalancing, string ticket);

		/// <summary>Logs on with a connection string and an SSO2 ticket.</summary>
		void Connect(string connectionString, string ticket);

		void Disconnect();

		/// <summary>True if the SAP system answers (RFC_PING).</summary>
		bool Ping();

		/// <summary>Logs on and returns the SSO2 ticket SAP issues for the user.</summary>
		string RetrieveTicket(bool useLoadBalancing);

		/// <summary>Makes a new transaction id for tRFC.</summary>
		string MakeTid();

		/// <summary>Tells SAP that the transaction with this id is done.</summary>
		void ConfirmTid(string tid);

		void SetAbapDebug(bool value);

		/// <summary>Calls the function module synchronously: sends the exports and tables, receives the imports and tables.</summary>
		void Execute(RFCFunction function);
	}
}
