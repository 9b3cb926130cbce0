/*
 * Native byte-string descriptor: a length plus a pointer-sized address of the content.
 */
using System.Runtime.InteropServices;

namespace ERPConnect.Classic;

internal struct RFC_XSTRING
{
    [MarshalAs(UnmanagedType.I4)] internal int length;
    [MarshalAs(UnmanagedType.SysUInt)] internal nint content;
}
