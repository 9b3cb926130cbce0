namespace ERPConnect.BW
{
	/// <summary>
	/// The kind of a cube dimension.
	/// </summary>
	public enum DimensionType
	{
		Normal, Time, NormalWithNoAggregation, Measure
	}
}
