using System;
using System.Collections.Generic;
using System.Globalization;

namespace ERPConnect
{
	/// <summary>
	/// The logon parameters both RFC libraries take from a connection's properties, by their SAP names.
	/// </summary>
	internal static class LogonParameters
	{
		/// <summary>
		/// Lists the logon parameters of <paramref name="connection"/>; <paramref name="systemIdName"/> is the
		/// library's name of the system ID used with load balancing (R3NAME or SYSID). Empty values are left to the caller.
		/// </summary>
		internal static IEnumerable<KeyValuePair<string, string>> Of(R3Connection connection, bool useLoadBalancing, string ticket, string systemIdName)
		{
			if (useLoadBalancing)
			{
				yield return Pair("MSHOST", connection.MessageServer);
				yield return Pair(systemIdName, connection.SID);
				yield return Pair("GROUP", connection.LogonGroup);
			}
			else
			{
				yield return Pair("ASHOST", connection.Host);
				yield return Pair("SYSNR", connection.SystemNumber.ToString("00", CultureInfo.InvariantCulture));
			}
			yield return Pair("CLIENT", connection.Client);
			yield return Pair("LANG", connection.Language);

			var snc = connection.SNCSettings;
			if (!string.IsNullOrEmpty(ticket))
			{
				yield return Pair("MYSAPSSO2", ticket);
			}
			else if (connection.X509Certificate != null)
			{
				yield return Pair("X509CERT", Convert.ToBase64String(connection.X509Certificate.RawData));
			}
			else if (snc == null || !snc.Enabled)
			{
				yield return Pair("USER", connection.UserName);
				yield return Pair("PASSWD", connection.Password);
			}
			if (snc != null && snc.Enabled)
			{
				yield return Pair("SNC_MODE", "1");
				yield return Pair("SNC_PARTNERNAME", snc.PartnerName);
				yield return Pair("SNC_QOP", ((int)snc.QualityOfProtection).ToString(CultureInfo.InvariantCulture));
				yield return Pair("SNC_MYNAME", snc.OwnName);
				yield return Pair("SNC_LIB", snc.GetLibraryPath());
			}
			if (connection.UseGui)
				yield return Pair("USE_SAPGUI", "1");
			if (connection.Logging)
				yield return Pair("TRACE", "1");
		}

		private static KeyValuePair<string, string> Pair(string name, string value) => new KeyValuePair<string, string>(name, value);
	}
}
