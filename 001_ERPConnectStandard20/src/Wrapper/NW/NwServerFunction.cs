using System;

namespace ERPConnect.NW
{
	/// <summary>
	/// Runs a call SAP makes on a NetWeaver RFC server: reads the imports and tables from the function handle,
	/// runs the handler, writes the exports and tables back.
	/// </summary>
	internal sealed class NwServerFunction : IServerFunction
	{
		private readonly RFCServerFunction rfcServerFunction;

		internal NwServerFunction(RFCServerFunction rfcServerFunction)
		{
			this.rfcServerFunction = rfcServerFunction ?? throw new ArgumentNullException(nameof(rfcServerFunction));
		}

		void IServerFunction.Execute(RFCServer server)
		{
			var nwServer = (NwServer)server.Implementation;
			IntPtr function = nwServer.CallFunctionHandle;
			SAPEncodingInfo encoding = server.SAPEncodingInfo;
			RFCParameterCollection imports = rfcServerFunction.Imports;
			RFCParameterCollection exports = rfcServerFunction.Exports;
			uint exportsOffset = (uint)imports.Count;
			uint tablesOffset = checked(exportsOffset + (uint)exports.Count);

			using (var importGroup = new NwParameterGroup(imports, 0))
			using (var exportGroup = new NwParameterGroup(exports, exportsOffset))
			using (var tableGroup = new NwTableGroup(rfcServerFunction.Tables, tablesOffset))
			{
				NwApi.GetValues(function, importGroup);
				importGroup.ReadValues(encoding);
				NwApi.GetValues(function, tableGroup, encoding);

				server.FireIncomingCall(rfcServerFunction);

				exportGroup.WriteValues(encoding);
				NwApi.SetValues(function, exportGroup);
				NwApi.DeleteAllRows(function, tableGroup);
				tableGroup.WriteValues(encoding);
				NwApi.AppendValues(function, tableGroup);
			}
		}

		/// <summary>
		/// The NetWeaver function description of a server function (imports, then exports, then tables, as
		/// <see cref="IServerFunction.Execute"/> expects them). The types it refers to are returned for freeing with it.
		/// </summary>
		internal static IntPtr MakeDescription(RFCServerFunction function, out IntPtr[] types)
		{
			RFCParameterCollection imports = function.Imports;
			RFCParameterCollection exports = function.Exports;
			using (var importGroup = new NwParameterGroup(imports, 0))
			using (var exportGroup = new NwParameterGroup(exports, (uint)imports.Count))
			using (var tableGroup = new NwTableGroup(function.Tables, (uint)(imports.Count + exports.Count)))
			{
				var importTypes = new IntPtr[importGroup.xmlValues.Length];
				var exportTypes = new IntPtr[exportGroup.xmlValues.Length];
				var tableTypes = new IntPtr[function.Tables.Count];
				types = new IntPtr[importTypes.Length + exportTypes.Length + tableTypes.Length];
				NwApi.MakeTypes(imports, importTypes, importGroup.parameterTypes);
				NwApi.MakeTypes(exports, exportTypes, exportGroup.parameterTypes);
				NwApi.MakeTypes(function.Tables, tableTypes);
				importTypes.CopyTo(types, 0);
				exportTypes.CopyTo(types, importTypes.Length);
				tableTypes.CopyTo(types, importTypes.Length + exportTypes.Length);

				IntPtr description = NwApi.MakeFunctionDescription(function.FunctionName);
				NwApi.AddParameters(description, importGroup.MakeDescriptions(RFC_DIRECTION.RFC_IMPORT, importTypes));
				NwApi.AddParameters(description, exportGroup.MakeDescriptions(RFC_DIRECTION.RFC_EXPORT, exportTypes));
				NwApi.AddParameters(description, tableGroup.MakeDescriptions(tableTypes));
				return description;
			}
		}
	}
}
