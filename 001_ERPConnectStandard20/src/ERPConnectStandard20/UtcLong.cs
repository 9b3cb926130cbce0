using System;
using System.Globalization;

namespace ERPConnect
{
	/// <summary>
	/// An ABAP UTCLONG time stamp, held as its 64 bit internal value (0 is the initial, undefined value).
	/// </summary>
	public struct UtcLong : IEquatable<UtcLong>
	{
		/// <summary>
		/// The initial (undefined) value.
		/// </summary>
		public static readonly UtcLong Undefined = new UtcLong(0);

		public UtcLong(long ticks)
		{
			Ticks = ticks;
		}

		/// <summary>
		/// The internal value as SAP transfers it.
		/// </summary>
		public long Ticks { get; }

		public bool Equals(UtcLong other)
		{
			return Ticks == other.Ticks;
		}

		public override bool Equals(object obj)
		{
			return obj is UtcLong other && Equals(other);
		}

		public override int GetHashCode()
		{
			return Ticks.GetHashCode();
		}

		public override string ToString()
		{
			return Ticks.ToString(CultureInfo.InvariantCulture);
		}
	}
}
