namespace ERPConnect.BW
{
	/// <summary>
	/// How a BW query variable selects.
	/// </summary>
	public enum BWVariableSelectionType
	{
		Single, Interval, MultipleSingle, Complex
	}
}
