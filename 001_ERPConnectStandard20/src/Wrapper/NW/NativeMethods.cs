using System;
using System.Runtime.InteropServices;

namespace ERPConnect.NW
{
	/// <summary>
	/// The functions of the SAP NetWeaver RFC library (sapnwrfc) that <see cref="NwApi"/> calls. SAP_UC is UTF-16 on all platforms.
	/// </summary>
	internal static class NativeMethods
	{
		private const string Library = "sapnwrfc";

		#region Connection

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern IntPtr RfcOpenConnection([In] RFC_CONNECTION_PARAMETER[] connectionParams, uint paramCount, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcCloseConnection(IntPtr rfcHandle, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcGetConnectionAttributes(IntPtr rfcHandle, ref RFC_ATTRIBUTES attr, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern IntPtr RfcRegisterServer([In] RFC_CONNECTION_PARAMETER[] connectionParams, uint paramCount, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcListenAndDispatch(IntPtr rfcHandle, int timeout, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern unsafe RFC_RC RfcGetPartnerSSOTicket(IntPtr rfcHandle, char* ssoTicket, ref uint length, ref RFC_ERROR_INFO errorInfo);

		#endregion

		#region Function

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern IntPtr RfcCreateFunctionDesc(string name, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcDestroyFunctionDesc(IntPtr funcDesc, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcAddParameter(IntPtr funcDesc, ref RFC_PARAMETER_DESC paramDescr, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern IntPtr RfcCreateFunction(IntPtr funcDesc, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcDestroyFunction(IntPtr funcHandle, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcInvoke(IntPtr rfcHandle, IntPtr funcHandle, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern IntPtr RfcDescribeFunction(IntPtr funcHandle, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern unsafe RFC_RC RfcGetFunctionName(IntPtr funcDesc, char* bufferForName, ref RFC_ERROR_INFO errorInfo);

		#endregion

		#region Types

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern IntPtr RfcCreateTypeDesc(string name, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcAddTypeField(IntPtr typeHandle, ref RFC_FIELD_DESC fieldDescr, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcSetTypeLength(IntPtr typeHandle, uint nucByteLength, uint ucByteLength, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcDestroyTypeDesc(IntPtr typeHandle, ref RFC_ERROR_INFO errorInfo);

		#endregion

		#region Data containers

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern unsafe RFC_RC RfcSetBytesByIndex(IntPtr dataHandle, uint index, byte* byteValue, uint valueLength, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern unsafe RFC_RC RfcGetBytesByIndex(IntPtr dataHandle, uint index, byte* byteBuffer, uint bufferLength, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern unsafe RFC_RC RfcGetXStringByIndex(IntPtr dataHandle, uint index, byte* byteBuffer, uint bufferLength, ref uint xstringLength, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcSetStringByIndex(IntPtr dataHandle, uint index, string stringValue, uint valueLength, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern unsafe RFC_RC RfcGetStringByIndex(IntPtr dataHandle, uint index, char* stringBuffer, uint bufferLength, ref uint stringLength, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcGetStructureByIndex(IntPtr dataHandle, uint index, ref IntPtr structHandle, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcGetTableByIndex(IntPtr dataHandle, uint index, ref IntPtr tableHandle, ref RFC_ERROR_INFO errorInfo);

		#endregion

		#region Tables

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern IntPtr RfcGetCurrentRow(IntPtr tableHandle, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcMoveTo(IntPtr tableHandle, uint index, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcAppendNewRows(IntPtr tableHandle, uint numRows, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcDeleteAllRows(IntPtr tableHandle, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcGetRowCount(IntPtr tableHandle, ref uint rowCount, ref RFC_ERROR_INFO errorInfo);

		#endregion

		#region Transactions

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern unsafe IntPtr RfcCreateTransaction(IntPtr rfcHandle, byte* tid, string queueName, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcInvokeInTransaction(IntPtr tHandle, IntPtr funcHandle, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcSubmitTransaction(IntPtr tHandle, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcConfirmTransaction(IntPtr tHandle, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcDestroyTransaction(IntPtr tHandle, ref RFC_ERROR_INFO errorInfo);

		#endregion

		#region Server

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcInstallServerFunction(string sysId, IntPtr funcDescHandle, RFC_SERVER_FUNCTION serverFunction, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcInstallGenericServerFunction(RFC_SERVER_FUNCTION serverFunction, RFC_FUNC_DESC_CALLBACK funcDescProvider, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcInstallTransactionHandlers(string sysId, RfcTransactionHandler onCheckFunction, RfcTransactionHandler onCommitFunction, RfcTransactionHandler onRollbackFunction, RfcTransactionHandler onConfirmFunction, ref RFC_ERROR_INFO errorInfo);

		#endregion

		#region Trace

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcSetTraceDir(string traceDir, ref RFC_ERROR_INFO errorInfo);

		[DllImport(Library, CharSet = CharSet.Unicode)]
		internal static extern RFC_RC RfcSetCpicTraceLevel(uint traceLevel, ref RFC_ERROR_INFO errorInfo);

		#endregion
	}
}
