using System;

namespace ERPConnect.Idocs
{
	/// <summary>
	/// A segment of an IDoc: its fields and child segments.
	/// </summary>
	public class IdocSegment : ICloneable
	{
		public string SegmentName { get; set; } = string.Empty;

		public string SegmentType { get; set; } = string.Empty;

		public string Description { get; set; } = string.Empty;

		/// <summary>
		/// How often the segment may occur below its parent.
		/// </summary>
		public int MaxOccur { get; set; } = 1;

		public IdocSegmentCollection ChildSegments { get; } = new IdocSegmentCollection();

		public IdocFieldCollection Fields { get; } = new IdocFieldCollection();

		/// <summary>
		/// Copies the segment with its fields (values included) and child segments.
		/// </summary>
		public object Clone()
		{
			var copy = new IdocSegment
			{
				SegmentName = SegmentName,
				SegmentType = SegmentType,
				Description = Description,
				MaxOccur = MaxOccur,
			};
			foreach (IdocField field in Fields)
				copy.Fields.Add(field.FieldName, field.Description, field.ExternalLength, field.Offset, field.DataType, field.FieldValue);
			foreach (IdocSegment child in ChildSegments)
				copy.ChildSegments.Add((IdocSegment)child.Clone());
			return copy;
		}
	}
}
