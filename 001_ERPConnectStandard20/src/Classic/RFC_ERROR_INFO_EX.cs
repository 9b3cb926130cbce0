/*
 * Managed layout of a native error record: an error group, then inline key and message text
 * buffers.
 */
using System.Runtime.InteropServices;

namespace ERPConnect.Classic;

internal struct RFC_ERROR_INFO_EX
{
    [MarshalAs(UnmanagedType.I4)] internal RFC_ERROR_GROUP group;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
    internal string key;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 513)]
    internal string message;
};
