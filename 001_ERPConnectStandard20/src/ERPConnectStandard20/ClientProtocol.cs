namespace ERPConnect
{
	/// <summary>
	/// The SAP library a connection uses.
	/// </summary>
	public enum ClientProtocol
	{
		/// <summary>The classic RFC library (librfc32).</summary>
		RFC,
		/// <summary>The SAP NetWeaver RFC library (sapnwrfc).</summary>
		NWRFC
	}
}
