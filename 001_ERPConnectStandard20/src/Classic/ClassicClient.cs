using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ERPConnect.Classic
{
	/// <summary>
	/// A connection over the classic RFC library (librfc32), see <see cref="RFCAPI"/>.
	/// Values travel as bytes in the partner's codepage (<see cref="R3Connection.SAPEncodingInfo"/>).
	/// </summary>
	internal sealed class ClassicClient : IClient
	{
		private readonly R3Connection connection;
		private uint handle;
		private bool abapDebug;

		internal ClassicClient(R3Connection connection)
		{
			this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
		}

		#region Connection string

		/// <summary>
		/// Makes the librfc connection string from the connection's properties.
		/// </summary>
		internal static string MakeConnectionString(R3Connection connection, bool useLoadBalancing, string ticket)
		{
			var builder = new StringBuilder(256);
			AppendToConnectionString(builder, "TYPE", "3");
			foreach (var parameter in LogonParameters.Of(connection, useLoadBalancing, ticket, "R3NAME"))
				AppendToConnectionString(builder, parameter.Key, parameter.Value);
			return builder.ToString();
		}

		/// <summary>
		/// Appends NAME=value (quoted and escaped where needed) to a connection string; empty values are left out.
		/// </summary>
		internal static void AppendToConnectionString(StringBuilder connectionStringBuilder, string parameterName, object parameterValue)
		{
			if (connectionStringBuilder == null)
				throw new ArgumentNullException(nameof(connectionStringBuilder));
			if (string.IsNullOrEmpty(parameterName))
				throw new ArgumentException("cannot be null or empty", nameof(parameterName));
			string value = Convert.ToString(parameterValue, CultureInfo.InvariantCulture);
			if (string.IsNullOrEmpty(value))
				return;

			if (connectionStringBuilder.Length > 0)
				connectionStringBuilder.Append(' ');
			connectionStringBuilder.Append(parameterName).Append('=');

			bool quote = value[0] == '"';
			foreach (char c in value)
			{
				if (char.IsWhiteSpace(c) || c == '\\')
				{
					quote = true;
					break;
				}
			}
			if (!quote)
			{
				connectionStringBuilder.Append(value);
				return;
			}
			connectionStringBuilder.Append('"');
			foreach (char c in value)
			{
				if (c == '"' || c == '\\')
					connectionStringBuilder.Append('\\');
				connectionStringBuilder.Append(c);
			}
			connectionStringBuilder.Append('"');
		}

		#endregion

		#region IClient

		public void Connect(string connectionString)
		{
			Open(connectionString);
		}

		public void Connect(bool useLoadBalancing)
		{
			Open(MakeConnectionString(connection, useLoadBalancing, null));
		}

		public void Connect(bool useLoadBalancing, string ticket)
		{
			Open(MakeConnectionString(connection, useLoadBalancing, ticket));
		}

		public void Connect(string connectionString, string ticket)
		{
			var builder = new StringBuilder(connectionString);
			AppendToConnectionString(builder, "MYSAPSSO2", ticket);
			Open(builder.ToString());
		}

		private void Open(string connectionString)
		{
			Disconnect();
			if (abapDebug)
				connectionString += " ABAP_DEBUG=1";
			if (connection.Logging)
				RFCAPI.ResetTraceDirectory(connection.LogDir);
			handle = RFCAPI.Open(connectionString);
			connection.IsOpen = true;
			if (connection.UseGui || abapDebug)
				RFCAPI.PrepareGUI(handle, abapDebug);

			var attributes = RFCAPI.GetConnectionAttributes(handle);
			PartnerAttributes.Apply(connection, attributes.kernel_rel, attributes.partner_rel, attributes.CPIC_convid,
				attributes.partner_codepage, attributes.language, attributes.partner_host, attributes.sysid);
		}

		public void Disconnect()
		{
			var current = handle;
			handle = 0;
			connection.IsOpen = false;
			if (current != 0)
				RFCAPI.Close(current);
		}

		public bool Ping()
		{
			if (handle == 0 || !connection.IsOpen)
				return false;
			try
			{
				Execute(new RFCFunction(connection, "RFC_PING"));
				return true;
			}
			catch (ERPException)
			{
				return false;
			}
		}

		public string RetrieveTicket(bool useLoadBalancing)
		{
			Open(MakeConnectionString(connection, useLoadBalancing, null) + " GETSSO2=1");
			try
			{
				return RFCAPI.GetSSOTicket(handle);
			}
			finally
			{
				Disconnect();
			}
		}

		public string MakeTid()
		{
			return Guid.NewGuid().ToString("N").Substring(0, 24).ToUpperInvariant();
		}

		public void ConfirmTid(string tid)
		{
			RFCAPI.ConfirmTID(handle, tid);
		}

		public void SetAbapDebug(bool value)
		{
			abapDebug = value;
			if (handle != 0)
				RFCAPI.PrepareGUI(handle, value);
		}

		public void Dispose()
		{
			Disconnect();
		}

		#endregion

		#region Execute

		public unsafe void Execute(RFCFunction function)
		{
			SAPEncodingInfo encoding = connection.SAPEncodingInfo;
			RFCParameterCollection exports = function.Exports.NewSuppliedParameters();
			RFCParameterCollection imports = function.Imports;
			RFCTableCollection tables = function.Tables.NewSuppliedTables();

			using (var exporting = new ClassicParameterSet(exports, encoding, true))
			using (var importing = new ClassicParameterSet(imports, encoding, false))
			{
				GCHandle tableNamesPin;
				RFC_TABLE[] tableStructs = RFC_TABLE.ToNewStructs(tables, encoding, out tableNamesPin);
				try
				{
					var changing = new RFC_PARAMETER[1];
					RFCAPI.CallFunction(handle, function.Name, exporting.Structs, changing, tableStructs, Encoding.ASCII);
					if (!RFCAPI.ReceiveFunctionResults(handle, importing.Structs, changing, tableStructs))
						throw new ERPException("The function module '" + function.Name + "' called back; callbacks are not supported on client connections");
					importing.ReadValues();
					RFC_TABLE.ToTableValues(tableStructs, tables, encoding);
				}
				finally
				{
					for (int i = 0; i < tables.Count; i++)
						tableStructs[i].Free();
					if (tableNamesPin.IsAllocated)
						tableNamesPin.Free();
				}
			}
		}

		#endregion
	}
}
