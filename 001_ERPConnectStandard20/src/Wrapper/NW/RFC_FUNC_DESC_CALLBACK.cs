using System;
using System.Runtime.InteropServices;

namespace ERPConnect.NW
{
	/// <summary>
	/// Called by the NetWeaver RFC library for the description of a function an RFC server is asked to run.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U4)]
	internal delegate RFC_RC RFC_FUNC_DESC_CALLBACK([MarshalAs(UnmanagedType.LPWStr), In] string functionName, RFC_ATTRIBUTES rfcAttributes, ref IntPtr funcDescHandle);
}
