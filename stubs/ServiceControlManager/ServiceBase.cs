// Stand-in for System.ServiceProcess.ServiceBase (Windows only): it plays the Service Control Manager.
// Run starts each service and blocks until all have stopped; Ctrl+C or SIGTERM sends the stop command.
namespace System.ServiceProcess
{
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;

    public class ServiceBase : IDisposable
    {
        private readonly ManualResetEventSlim stopped = new ManualResetEventSlim();

        private int stopping;

        public string ServiceName { get; set; }

        public bool CanStop { get; set; }

        public IntPtr ServiceHandle { get; } = new IntPtr(1);

        public static void Run(ServiceBase[] services)
        {
            using var signal = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; StopAll(services); });
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; StopAll(services); };

            foreach (var service in services)
                service.OnStart(Environment.GetCommandLineArgs().Skip(1).ToArray());

            foreach (var service in services)
                service.stopped.Wait();
        }

        public void Stop()
        {
            if (Interlocked.Exchange(ref this.stopping, 1) == 1)
                return;
            this.OnStop();
            this.stopped.Set();
        }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        private static void StopAll(ServiceBase[] services)
        {
            foreach (var service in services.Where(s => s.CanStop))
                service.Stop();
        }
    }
}
