using System;
using System.Threading;

namespace ERPConnect.Classic
{
	/// <summary>
	/// One registered connection of a <see cref="ClassicRFCServer"/> at the gateway: waits for calls and dispatches them
	/// to the global callback until the server is asked to stop; accepts anew when the gateway closes the connection.
	/// </summary>
	internal sealed class ClassicListener : IDisposable
	{
		private const int RequestWaitTime = 20;

		internal readonly ClassicRFCServer server;
		private uint handle;
		private bool disposed;

		private ClassicListener(ClassicRFCServer server)
		{
			this.server = server;
		}

		internal static ClassicListener New(ClassicRFCServer server)
		{
			var listener = new ClassicListener(server);
			listener.Accept();
			return listener;
		}

		private void Accept()
		{
			uint newHandle;
			try
			{
				newHandle = NativeMethods.RfcAcceptExt(server.connectionString);
			}
			catch (Exception exception) when (exception is DllNotFoundException || exception is BadImageFormatException || exception is EntryPointNotFoundException)
			{
				throw new RfcLibraryException("The classic RFC library (librfc32) could not be loaded", exception);
			}
			if (newHandle == 0)
				throw new CommunicationException("RfcAcceptExt failed for '" + server.connectionString + "'");
			handle = newHandle;
			server.Log("Accepted, handle {0}", handle);
		}

		internal void Listen()
		{
			while (!server.rfcServer.StopRequested.WaitOne(0, false))
			{
				if (!RFCAPI.CheckForPendingRFCEvent(handle, out bool invalidHandle))
				{
					if (invalidHandle)
					{
						RFCAPI.Close(handle);
						Accept();
					}
					else
					{
						Thread.Sleep(RequestWaitTime);
					}
					continue;
				}

				RFC_RC rc = NativeMethods.RfcDispatch(handle);
				if (rc == RFC_RC.RFC_CLOSED || rc == RFC_RC.RFC_INVALID_HANDLE)
				{
					RFCAPI.Close(handle);
					Accept();
				}
			}
		}

		public void Dispose()
		{
			if (disposed)
				return;
			disposed = true;
			RFCAPI.Close(handle);
			handle = 0;
			server.RemoveListener();
		}
	}
}
