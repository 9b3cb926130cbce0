using System.Collections.ObjectModel;

namespace ERPConnect.Idocs
{
	/// <summary>
	/// A list of IDoc segments.
	/// </summary>
	public class IdocSegmentCollection : Collection<IdocSegment>
	{
	}
}
