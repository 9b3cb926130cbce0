using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace ERPConnect
{
	/// <summary>
	/// Log helpers shared by connections and servers.
	/// </summary>
	internal static class Global
	{
		private static readonly object logLock = new object();

		/// <summary>
		/// A prefix for log file names: time stamp and thread.
		/// </summary>
		internal static string GetLogPrefix()
		{
			return DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture)
				+ "_" + Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Appends a line with time stamp to ERPConnect.log in the log directory; does nothing without a directory.
		/// </summary>
		internal static void AppendLogEntry(string message, string logDir)
		{
			if (string.IsNullOrEmpty(logDir))
				return;
			string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine;
			lock (logLock)
			{
				File.AppendAllText(Path.Combine(logDir, "ERPConnect.log"), line);
			}
		}
	}
}
