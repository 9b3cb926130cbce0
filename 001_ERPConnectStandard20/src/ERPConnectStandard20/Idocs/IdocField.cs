namespace ERPConnect.Idocs
{
	/// <summary>
	/// A field of an IDoc segment: its place in the segment's data (SDATA) and its value.
	/// </summary>
	public class IdocField
	{
		public string FieldName { get; set; } = string.Empty;

		public string Description { get; set; } = string.Empty;

		/// <summary>
		/// The length of the field in the segment's data, in characters.
		/// </summary>
		public int ExternalLength { get; set; }

		/// <summary>
		/// The position of the field in the segment's data, in characters.
		/// </summary>
		public int Offset { get; set; }

		public string DataType { get; set; } = string.Empty;

		public string FieldValue { get; set; } = string.Empty;
	}
}
