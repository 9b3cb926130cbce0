namespace ERPConnect.Utils
{
	/// <summary>
	/// A field of the table <see cref="ReadTable"/> reads.
	/// </summary>
	public class ReadTableField
	{
		public ReadTableField(string fieldName)
		{
			FieldName = fieldName?.Trim().ToUpperInvariant() ?? string.Empty;
		}

		public string FieldName { get; }

		/// <summary>
		/// The ABAP type letter (C, N, D, T, P, I, F, X, ...).
		/// </summary>
		public string ABAPType { get; set; } = string.Empty;

		public string FieldText { get; set; } = string.Empty;

		/// <summary>
		/// The length in characters as the field appears in the result.
		/// </summary>
		public int Length { get; set; }

		public int Decimals { get; set; }

		/// <summary>
		/// The position of the field in a data line of RFC_READ_TABLE, in characters.
		/// </summary>
		internal int Offset { get; set; }
	}
}
