using System;
using System.Collections.Generic;
using System.Globalization;

namespace ERPConnect.NW
{
	/// <summary>
	/// A connection over the SAP NetWeaver RFC library (sapnwrfc), see <see cref="NwApi"/>.
	/// Values of fixed length travel as bytes in the partner's codepage (<see cref="R3Connection.SAPEncodingInfo"/>).
	/// </summary>
	internal sealed class NwClient : IClient
	{
		private readonly R3Connection connection;
		private IntPtr handle;
		private bool abapDebug;

		internal NwClient(R3Connection connection)
		{
			this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
		}

		#region Parameters

		private List<RFC_CONNECTION_PARAMETER> MakeParameters(bool useLoadBalancing, string ticket)
		{
			var result = new List<RFC_CONNECTION_PARAMETER>();
			foreach (var parameter in LogonParameters.Of(connection, useLoadBalancing, ticket, "SYSID"))
				Add(result, parameter.Key, parameter.Value);
			return result;
		}

		private static void Add(List<RFC_CONNECTION_PARAMETER> parameters, string name, string value)
		{
			if (!string.IsNullOrEmpty(value))
				parameters.Add(new RFC_CONNECTION_PARAMETER(name, value));
		}

		private static List<RFC_CONNECTION_PARAMETER> ParseParameters(string connectionString)
		{
			var result = new List<RFC_CONNECTION_PARAMETER>();
			foreach (var pair in R3Connection.ToParameters(connectionString))
				result.Add(new RFC_CONNECTION_PARAMETER(pair.Key, pair.Value));
			return result;
		}

		#endregion

		#region IClient

		public void Connect(string connectionString)
		{
			Open(ParseParameters(connectionString));
		}

		public void Connect(bool useLoadBalancing)
		{
			Open(MakeParameters(useLoadBalancing, null));
		}

		public void Connect(bool useLoadBalancing, string ticket)
		{
			Open(MakeParameters(useLoadBalancing, ticket));
		}

		public void Connect(string connectionString, string ticket)
		{
			var parameters = ParseParameters(connectionString);
			Add(parameters, "MYSAPSSO2", ticket);
			Open(parameters);
		}

		private void Open(List<RFC_CONNECTION_PARAMETER> parameters)
		{
			Disconnect();
			if (abapDebug)
				Add(parameters, "ABAP_DEBUG", "1");
			if (connection.Logging)
				NwApi.SetTraceDirectory(connection.LogDir);
			connection.SAPEncodingInfo = connection.InitialEncoding;
			handle = NwApi.Connect(parameters.ToArray());
			connection.IsOpen = true;

			RFC_ATTRIBUTES attributes = NwApi.GetAttributes(handle);
			PartnerAttributes.Apply(connection, attributes.kernelRel, attributes.partnerRel, attributes.cpicConvId,
				attributes.partnerCodepage, attributes.language, attributes.partnerHost, attributes.sysId);
		}

		public void Disconnect()
		{
			connection.IsOpen = false;
			NwApi.Disconnect(ref handle);
		}

		public bool Ping()
		{
			if (handle == IntPtr.Zero || !connection.IsOpen)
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

		public unsafe string RetrieveTicket(bool useLoadBalancing)
		{
			var parameters = MakeParameters(useLoadBalancing, null);
			Add(parameters, "GETSSO2", "1");
			Open(parameters);
			try
			{
				var buffer = new char[4096];
				uint length = (uint)buffer.Length;
				var errorInfo = new RFC_ERROR_INFO();
				RFC_RC rc;
				fixed (char* ticket = buffer)
				{
					rc = NativeMethods.RfcGetPartnerSSOTicket(handle, ticket, ref length, ref errorInfo);
				}
				if (RFC_RC.RFC_OK != rc)
					throw new LogonException(Messages.UnabletoobtainaSSOticket + " (" + rc + "): " + errorInfo.message);
				return new string(buffer, 0, (int)Math.Min(length, (uint)buffer.Length)).TrimEnd('\0');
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

		/// <summary>
		/// Confirms the transaction on the SAP side (ARFC_DEST_CONFIRM), as the classic library does.
		/// </summary>
		public void ConfirmTid(string tid)
		{
			int factor = connection.IsUnicode ? 2 : 1;
			var confirm = new RFCFunction(connection, "ARFC_DEST_CONFIRM");
			confirm.Exports.Add("TID", RFCTYPE.CHAR, 24 * factor).ParamValue = tid;
			Execute(confirm);
		}

		public void SetAbapDebug(bool value)
		{
			abapDebug = value;
		}

		public void Dispose()
		{
			Disconnect();
		}

		#endregion

		#region Execute

		public void Execute(RFCFunction function)
		{
			SAPEncodingInfo encoding = connection.SAPEncodingInfo;
			RFCParameterCollection exports = function.Exports.NewSuppliedParameters();
			RFCParameterCollection imports = function.Imports;
			RFCTableCollection tables = function.Tables.NewSuppliedTables();

			uint importsOffset = (uint)exports.Count;
			uint tablesOffset = checked(importsOffset + (uint)imports.Count);
			using (var exportGroup = new NwParameterGroup(exports, 0))
			using (var importGroup = new NwParameterGroup(imports, importsOffset))
			using (var tableGroup = new NwTableGroup(tables, tablesOffset))
			{
				var exportTypes = new IntPtr[exportGroup.xmlValues.Length];
				var importTypes = new IntPtr[importGroup.xmlValues.Length];
				var tableTypes = new IntPtr[tables.Count];
				IntPtr description = IntPtr.Zero;
				IntPtr nwFunction = IntPtr.Zero;
				try
				{
					NwApi.MakeTypes(exports, exportTypes, exportGroup.parameterTypes);
					NwApi.MakeTypes(imports, importTypes, importGroup.parameterTypes);
					NwApi.MakeTypes(tables, tableTypes);

					description = NwApi.MakeFunctionDescription(function.Name);
					NwApi.AddParameters(description, exportGroup.MakeDescriptions(RFC_DIRECTION.RFC_IMPORT, exportTypes));
					NwApi.AddParameters(description, importGroup.MakeDescriptions(RFC_DIRECTION.RFC_EXPORT, importTypes));
					NwApi.AddParameters(description, tableGroup.MakeDescriptions(tableTypes));
					nwFunction = NwApi.MakeFunction(description);

					exportGroup.WriteValues(encoding);
					NwApi.SetValues(nwFunction, exportGroup);
					tableGroup.WriteValues(encoding);
					NwApi.AppendValues(nwFunction, tableGroup);

					NwApi.CallFunction(handle, nwFunction);

					NwApi.GetValues(nwFunction, importGroup);
					importGroup.ReadValues(encoding);
					NwApi.GetValues(nwFunction, tableGroup, encoding);
				}
				finally
				{
					NwApi.FreeFunction(ref nwFunction);
					NwApi.FreeFunctionDescription(ref description);
					NwApi.FreeTypes(exportTypes);
					NwApi.FreeTypes(importTypes);
					NwApi.FreeTypes(tableTypes);
				}
			}
		}

		#endregion
	}
}
