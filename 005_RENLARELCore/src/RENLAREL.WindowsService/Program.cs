/*
 * Starts the Windows service. It takes the first command-line argument, skips as many characters
 * as "--programDataPath=" has, and runs a ServiceManager with the remainder.
 */
using System.Linq;
using System.ServiceProcess;

namespace RENLAREL.WindowsService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var programDataPathIndex = 0;
            var programDataCmdString = args.ElementAtOrDefault(programDataPathIndex);
            var argumentPrefixLength = "--programDataPath=".Length;
            // Only the prefix length is skipped; the prefix text itself is never checked. The
            // first argument must exist and be at least that long.
            var programDataPath = programDataCmdString[argumentPrefixLength..];
            ServiceBase[] ServicesToRun = new ServiceBase[] {new ServiceManager(programDataPath) };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
