using System;
using System.Runtime.InteropServices;

namespace ERPConnect.Classic
{
	/// <summary>
	/// Runs a call SAP makes on a classic server connection: receives the imports and tables,
	/// runs the handler, sends back the exports (not for tRFC) and tables.
	/// </summary>
	internal static class ClassicCallbackFunction
	{
		internal static void ExecuteCallback(uint callHandle, bool isUnicode, bool useTRFC, SAPEncodingInfo encoding,
			RFCTableCollection tables, RFCParameterCollection imports, RFCParameterCollection exports, Action callback)
		{
			imports.Align(isUnicode);
			exports.Align(isUnicode);
			tables.Align(isUnicode);

			GCHandle tableNamesPin;
			RFC_TABLE[] tableStructs = RFC_TABLE.ToEmptyStructs(tables, out tableNamesPin);
			try
			{
				uint[] receivedRowsCounts;
				using (var importing = new ClassicParameterSet(imports, encoding, false))
				{
					RFCAPI.ReceiveFunctionArguments(callHandle, importing.Structs, tableStructs);
					importing.ReadValues();
					receivedRowsCounts = RFC_TABLE.ToTableValues(tableStructs, tables, encoding);
				}

				callback();

				RFC_TABLE.ToExistingStructs(tables, encoding, tableStructs, receivedRowsCounts);
				using (var exporting = new ClassicParameterSet(useTRFC ? new RFCParameterCollection() : exports, encoding, true))
				{
					RFCAPI.SendFunctionResults(callHandle, exporting.Structs, tableStructs);
				}
			}
			finally
			{
				if (tableNamesPin.IsAllocated)
					tableNamesPin.Free();
			}
		}
	}
}
