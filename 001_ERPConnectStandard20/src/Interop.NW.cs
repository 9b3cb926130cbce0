/*
 * Declares structs, enums and callback delegates for calls to and from the native RFC library.
 * Each struct is laid out sequentially with UTF-16 strings, so its field order and sizes fix the
 * native memory layout, and the enums are marshaled as 32-bit unsigned values.
 */
using System;
using System.Runtime.InteropServices;

namespace ERPConnect.NW
{
	/// <summary>
	/// Server call context: tid holds at most 24 characters and sessionID at most 32, because
	/// ByValTStr keeps one of its SizeConst characters for the terminating null, and isStateful
	/// takes a single byte.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct RFC_SERVER_CONTEXT
	{
		[MarshalAs(UnmanagedType.U4)]
		internal RFC_CALL_TYPE type;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 25)]
		internal string tid;

		[MarshalAs(UnmanagedType.U4)]
		internal uint unitIdentifier;

		[MarshalAs(UnmanagedType.U4)]
		internal uint unitAttributes;

		[MarshalAs(UnmanagedType.U1)]
		internal bool isStateful;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
		internal string sessionID;
	}

	internal enum RFC_CALL_TYPE : uint
	{
		RFC_SYNCHRONOUS,
		RFC_TRANSACTIONAL,
		RFC_QUEUED,
		RFC_BACKGROUND_UNIT
	}

	/// <summary>
	/// Error details as one fixed block: each ByValTStr field is an inline UTF-16 buffer, so
	/// message takes 512 characters, 1024 bytes, and holds at most 511 characters of text.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct RFC_ERROR_INFO
	{
		[MarshalAs(UnmanagedType.U4)]
		internal RFC_RC code;

		[MarshalAs(UnmanagedType.U4)]
		internal RFC_ERROR_GROUP group;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		internal string key;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
		internal string message;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
		internal string abapMsgClass;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
		internal string abapMsgType;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
		internal string abapMsgNumber;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 51)]
		internal string abapMsgV1;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 51)]
		internal string abapMsgV2;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 51)]
		internal string abapMsgV3;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 51)]
		internal string abapMsgV4;
	}

	internal enum RFC_ERROR_GROUP : uint
	{
		OK,
		ABAP_APPLICATION_FAILURE,
		ABAP_RUNTIME_FAILURE,
		LOGON_FAILURE,
		COMMUNICATION_FAILURE,
		EXTERNAL_RUNTIME_FAILURE,
		EXTERNAL_APPLICATION_FAILURE,
		EXTERNAL_AUTHORIZATION_FAILURE
	}

	/// <summary>
	/// The private offset, decimals and extended-description fields must stay in place so that
	/// later fields and the struct size keep their offsets, and both IntPtr members change size
	/// with the process bitness.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct RFC_FIELD_DESC
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
		internal string name;

		[MarshalAs(UnmanagedType.U4)]
		internal uint type;

		[MarshalAs(UnmanagedType.U4)]
		internal uint nucLength;

		[MarshalAs(UnmanagedType.U4)]
		private uint nucOffset;

		[MarshalAs(UnmanagedType.U4)]
		internal uint ucLength;

		[MarshalAs(UnmanagedType.U4)]
		private uint ucOffset;

		[MarshalAs(UnmanagedType.U4)]
		private uint decimals;

		[MarshalAs(UnmanagedType.SysUInt)]
		internal IntPtr typeDescHandle;

		[MarshalAs(UnmanagedType.SysUInt)]
		private IntPtr extendedDescription;
	}

	/// <summary>
	/// Values are set explicitly: 3 equals 1 | 2, and 7 sets the three lowest bits, so they must
	/// not be renumbered.
	/// </summary>
	internal enum RFC_DIRECTION : uint
	{
		RFC_IMPORT = 1u,
		RFC_EXPORT = 2u,
		RFC_CHANGING = 3u,
		RFC_TABLES = 7u
	}

	internal enum NwParameterType
	{
		None,
		Byte,
		Xstring,
		Xml
	}

	/// <summary>
	/// Codes get implicit values by position, from RFC_OK at 0 to _RFC_RC_max_value at 30, so
	/// inserting a member shifts the numeric value of every later code.
	/// </summary>
	internal enum RFC_RC : uint
	{
		RFC_OK,
		RFC_COMMUNICATION_FAILURE,
		RFC_LOGON_FAILURE,
		RFC_ABAP_RUNTIME_FAILURE,
		RFC_ABAP_MESSAGE,
		RFC_ABAP_EXCEPTION,
		RFC_CLOSED,
		RFC_CANCELED,
		RFC_TIMEOUT,
		RFC_MEMORY_INSUFFICIENT,
		RFC_VERSION_MISMATCH,
		RFC_INVALID_PROTOCOL,
		RFC_SERIALIZATION_FAILURE,
		RFC_INVALID_HANDLE,
		RFC_RETRY,
		RFC_EXTERNAL_FAILURE,
		RFC_EXECUTED,
		RFC_NOT_FOUND,
		RFC_NOT_SUPPORTED,
		RFC_ILLEGAL_STATE,
		RFC_INVALID_PARAMETER,
		RFC_CODEPAGE_CONVERSION_FAILURE,
		RFC_CONVERSION_FAILURE,
		RFC_BUFFER_TOO_SMALL,
		RFC_TABLE_MOVE_BOF,
		RFC_TABLE_MOVE_EOF,
		RFC_START_SAPGUI_FAILURE,
		RFC_ABAP_CLASS_EXCEPTION,
		RFC_UNKNOWN_ERROR,
		RFC_AUTHORIZATION_FAILURE,
		_RFC_RC_max_value
	}

	/// <summary>
	/// Server function callback: handles arrive as pointer-sized values and errorInfo is passed by
	/// reference so the callback can fill it before it returns a code.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U4)]
	internal delegate RFC_RC RFC_SERVER_FUNCTION([MarshalAs(UnmanagedType.SysUInt), In] IntPtr rfcHandle, [MarshalAs(UnmanagedType.SysUInt), In] IntPtr funcHandle, [MarshalAs(UnmanagedType.Struct), In, Out] ref RFC_ERROR_INFO errorInfo);

	/// <summary>
	/// Transaction callback that gets tid as a null-terminated UTF-16 string and returns a 32-bit
	/// code.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U4)]
	internal delegate RFC_RC RfcTransactionHandler([MarshalAs(UnmanagedType.SysUInt), In] IntPtr rfcHandle, [MarshalAs(UnmanagedType.LPWStr), In] string tid);

}
