using System.Runtime.InteropServices;

namespace ERPConnect.NW
{
	/// <summary>
	/// The attributes of an open connection (NetWeaver RFC library).
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct RFC_ATTRIBUTES
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)] internal string dest;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 101)] internal string host;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 101)] internal string partnerHost;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)] internal string sysNumber;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)] internal string sysId;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)] internal string client;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)] internal string user;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)] internal string language;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)] internal string trace;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)] internal string isoLanguage;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)] internal string codepage;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)] internal string partnerCodepage;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)] internal string rfcRole;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)] internal string type;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)] internal string partnerType;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)] internal string rel;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)] internal string partnerRel;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)] internal string kernelRel;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)] internal string cpicConvId;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] internal string progName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)] internal string partnerBytesPerChar;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)] internal string partnerSystemCodepage;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] internal string partnerIP;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 46)] internal string partnerIPv6;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] internal string reserved;
	}
}
