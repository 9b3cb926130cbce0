using System.Collections.Generic;

namespace ERPConnect
{
	/// <summary>
	/// Serial numbers whose maintenance has ended; <see cref="LIC"/> refuses licence keys that begin with one of them.
	/// </summary>
	internal static class InactiveSerialNumbers
	{
		internal static readonly List<string> list = new List<string>();
	}
}
