namespace ERPConnect
{
	/// <summary>
	/// The security mechanism used for Secure Network Communication when no library path is given.
	/// </summary>
	public enum SNCMechanism
	{
		NTLM,
		Kerberos5,
		/// <summary>The SNC library SAP's RFC library finds by itself (SNC_LIB of its environment).</summary>
		SAPDefaultMechanism
	}
}
