/*
 * One field of a native structure: a pointer to its name, its RFC type, length, decimals and
 * offset.
 */
using System.Runtime.InteropServices;

namespace ERPConnect.Classic;

internal struct RFC_TYPE_ELEMENT
{
    [MarshalAs(UnmanagedType.SysUInt)] internal nint name;
    [MarshalAs(UnmanagedType.U4)] internal RFCTYPE type;
    [MarshalAs(UnmanagedType.U4)] internal uint length;
    [MarshalAs(UnmanagedType.U4)] internal uint decimals;
    [MarshalAs(UnmanagedType.U4)] internal uint offset;
}
