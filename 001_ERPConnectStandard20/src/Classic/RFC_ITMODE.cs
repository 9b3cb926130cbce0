/*
 * Three modes stored as unsigned 32-bit values: by reference, by value and keep-alive.
 */
namespace ERPConnect.Classic;

internal enum RFC_ITMODE : uint
{
    RFC_ITMODE_BYREFERENCE = 0,
    RFC_ITMODE_BYVALUE = 1,
    RFC_ITMODE_KEEPALIVE = 2
}
