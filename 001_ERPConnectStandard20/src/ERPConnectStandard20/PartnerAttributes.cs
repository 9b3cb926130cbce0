namespace ERPConnect
{
	/// <summary>
	/// What both RFC libraries report of an opened connection about its partner, set on the connection.
	/// </summary>
	internal static class PartnerAttributes
	{
		/// <summary>
		/// Sets the releases, conversation ID, code page (as the connection's encoding) and, where the connection names
		/// none and reads no system info, the logon language; logs the partner's host and system ID.
		/// </summary>
		internal static void Apply(R3Connection connection, string kernelRelease, string partnerRelease, string cpicConversationId,
			string codepage, string language, string host, string systemId)
		{
			connection.KernelRelease = kernelRelease?.Trim();
			connection.PartnerRelease = partnerRelease?.Trim();
			connection.CpicConversationId = cpicConversationId?.Trim();
			if (!string.IsNullOrEmpty(codepage?.Trim()))
				connection.SAPEncodingInfo = SAPEncodingInfo.Create(codepage.Trim(), connection);
			if (!connection.SkipGetSystemInfo && string.IsNullOrEmpty(connection.Language) && !string.IsNullOrEmpty(language?.Trim()))
				connection.Language = language.Trim();
			if (connection.Logging)
				connection.Log("Connected to " + host?.Trim() + " (" + systemId?.Trim() + ")");
		}
	}
}
