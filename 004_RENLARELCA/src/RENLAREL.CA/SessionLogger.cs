/*
 * Writes messages to the Windows Installer session log with an ERROR: or WARNING: prefix marking
 * severity.
 */
using Microsoft.Deployment.WindowsInstaller;
namespace RENLAREL.CA
{
    public class SessionLogger
    {
        public static void LogError(Session session, string message)
        {
            session.Log("ERROR: " + message);
        }

        public static void LogWarning(Session session, string message)
        {
            session.Log("WARNING: " + message);
        }
    }
}
