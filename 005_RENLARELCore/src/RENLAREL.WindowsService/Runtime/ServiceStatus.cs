/*
 * A managed copy of the Win32 service status record, laid out sequentially so it can be passed by
 * reference to SetServiceStatus.
 */
namespace RENLAREL.WindowsService.Runtime;

using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public struct ServiceStatus
{
    public int dwServiceType;
    public ServiceState dwCurrentState;
    public int dwControlsAccepted;
    public int dwWin32ExitCode;
    public int dwServiceSpecificExitCode;
    public int dwCheckPoint;
    public int dwWaitHint;
}
