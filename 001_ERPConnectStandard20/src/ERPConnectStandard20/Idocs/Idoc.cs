using System;
using System.Collections.Generic;

namespace ERPConnect.Idocs
{
	/// <summary>
	/// An IDoc of a given type (and enhancement) with its segments, as the SAP system describes it.
	/// </summary>
	public class Idoc
	{
		private readonly Dictionary<string, IdocSegment> segmentTemplates = new Dictionary<string, IdocSegment>(StringComparer.Ordinal);

		public Idoc(string idocType, string enhancement)
		{
			IdocType = idocType ?? string.Empty;
			Enhancement = enhancement ?? string.Empty;
		}

		public string IdocType { get; }

		public string Enhancement { get; }

		public R3Connection Connection { get; set; }

		/// <summary>
		/// The client (MANDT) of the control record.
		/// </summary>
		public string MANDT { get; set; } = string.Empty;

		public string Description { get; set; } = string.Empty;

		/// <summary>
		/// The root segments.
		/// </summary>
		public IdocSegmentCollection Segments { get; } = new IdocSegmentCollection();

		/// <summary>
		/// Keeps an empty copy of a segment (with its fields) to create further segments of its type from it.
		/// </summary>
		internal void StoreSegmentForFurtherUse(IdocSegment segment)
		{
			segmentTemplates[segment.SegmentName.Trim()] = segment;
		}
	}
}
