namespace ERPConnect.BW
{
	/// <summary>
	/// What a BW query variable stands for.
	/// </summary>
	public enum BWVariableType
	{
		Member, Numeric, Hierarchy
	}
}
