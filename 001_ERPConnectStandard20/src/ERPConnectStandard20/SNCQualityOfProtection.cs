namespace ERPConnect
{
	/// <summary>
	/// SNC quality of protection (the SAP SNC_QOP values).
	/// </summary>
	public enum SNCQualityOfProtection
	{
		Authentication = 1,
		Integrity = 2,
		Privacy = 3,
		Default = 8,
		Maximum = 9
	}
}
