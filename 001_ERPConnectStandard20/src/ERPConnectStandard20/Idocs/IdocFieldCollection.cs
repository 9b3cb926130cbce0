using System.Collections.ObjectModel;

namespace ERPConnect.Idocs
{
	/// <summary>
	/// The fields of an IDoc segment.
	/// </summary>
	public class IdocFieldCollection : Collection<IdocField>
	{
		public IdocField Add(string fieldName, string description, int externalLength, int offset, string dataType, string fieldValue)
		{
			var field = new IdocField
			{
				FieldName = fieldName?.Trim() ?? string.Empty,
				Description = description ?? string.Empty,
				ExternalLength = externalLength,
				Offset = offset,
				DataType = dataType ?? string.Empty,
				FieldValue = fieldValue ?? string.Empty,
			};
			Add(field);
			return field;
		}
	}
}
