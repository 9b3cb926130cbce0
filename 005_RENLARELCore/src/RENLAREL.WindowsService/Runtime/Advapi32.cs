/*
 * A P/Invoke declaration through which a service reports its state to the Service Control Manager.
 */
namespace RENLAREL.WindowsService.Runtime;

using System;
using System.Runtime.InteropServices;

internal static class Advapi32
{
    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error read the failure code when this returns false.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);
}
