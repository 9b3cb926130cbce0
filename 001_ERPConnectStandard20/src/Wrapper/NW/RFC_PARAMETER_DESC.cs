using System;
using System.Runtime.InteropServices;

namespace ERPConnect.NW
{
	/// <summary>
	/// The description of one function module parameter (NetWeaver RFC library).
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct RFC_PARAMETER_DESC
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
		internal string name;

		[MarshalAs(UnmanagedType.U4)]
		internal uint type;

		[MarshalAs(UnmanagedType.U4)]
		internal RFC_DIRECTION direction;

		[MarshalAs(UnmanagedType.U4)]
		internal uint nucLength;

		[MarshalAs(UnmanagedType.U4)]
		internal uint ucLength;

		[MarshalAs(UnmanagedType.U4)]
		internal uint decimals;

		[MarshalAs(UnmanagedType.SysUInt)]
		internal IntPtr typeDescHandle;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
		internal string defaultValue;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
		internal string parameterText;

		[MarshalAs(UnmanagedType.U1)]
		internal byte optional;

		[MarshalAs(UnmanagedType.SysUInt)]
		internal IntPtr extendedDescription;
	}
}
