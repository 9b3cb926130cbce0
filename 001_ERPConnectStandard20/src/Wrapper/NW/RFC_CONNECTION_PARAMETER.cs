using System.Runtime.InteropServices;

namespace ERPConnect.NW
{
	/// <summary>
	/// One logon or registration parameter (name and value) of the NetWeaver RFC library.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct RFC_CONNECTION_PARAMETER
	{
		[MarshalAs(UnmanagedType.LPWStr)]
		internal string name;

		[MarshalAs(UnmanagedType.LPWStr)]
		internal string value;

		internal RFC_CONNECTION_PARAMETER(string name, string value)
		{
			this.name = name;
			this.value = value;
		}
	}
}
