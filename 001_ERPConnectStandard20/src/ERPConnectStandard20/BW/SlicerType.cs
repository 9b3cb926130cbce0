namespace ERPConnect.BW
{
	/// <summary>
	/// How a dimension slices the result of an MDX query.
	/// </summary>
	public enum SlicerType
	{
		None, Row, Column, Where
	}
}
