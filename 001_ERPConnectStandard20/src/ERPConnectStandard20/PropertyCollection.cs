/*
 * Keeps Property objects in a CollectionBase list and finds them by position or by name. A name
 * lookup uses two passes: first the upper-cased, trimmed key against each upper-cased stored name,
 * then the same key wrapped in square brackets. Contains returns false when neither pass matches,
 * while the indexer throws ArgumentOutOfRangeException. MarkForDeath flags every property, and a
 * later Reap deletes the properties that are still flagged.
 */
using System;
using System.Collections;
using System.Globalization;

#nullable disable
namespace ERPConnect.BW;

public class PropertyCollection : CollectionBase
{
	public PropertyCollection()
	{
	}

	public virtual void Add(Property NewParameter)
	{
		List.Add(NewParameter);
	}

	/// <summary>
	/// Builds the Property from the three values and appends it. It does not check for duplicates,
	/// so a second property with the same name lands after the first, and name lookups only ever
	/// reach the first.
	/// </summary>
	public virtual Property Add(string Name, string Caption, string DataType)
	{
		var property = new Property(Name, Caption, DataType);
		Add(property);
		return property;
	}

	public virtual Property this[int Index]
	{
		get
		{
			var result = (Property)List[Index];
			return result;
		}
		set
		{
			List[Index] = value;
		}
	}

	public virtual Property this[string Name]
	{
		get
		{
			// For example, the key " size " becomes "SIZE", which matches a stored "Size" first or
			// a stored "[size]" on the second pass.
			Name = Name.ToUpperInvariant().Trim();
			var num = Count - 1;
			var num2 = 0;
			while (true)
			{
				var num3 = num2;
				var num4 = num;
				if (num3 <= num4)
				{
					if (this[num2].Name.ToUpperInvariant().Equals(Name))
					{
						return this[num2];
					}

					num2++;
					continue;
				}

				break;
			}

			var num5 = Count - 1;
			var num6 = 0;
			while (true)
			{
				var num3 = num6;
				var num4 = num5;
				if (num3 <= num4)
				{
					if (this[num6].Name.ToUpperInvariant().Equals("[" + Name + "]"))
					{
						return this[num6];
					}

					num6++;
					continue;
				}

				break;
			}

			throw new ArgumentOutOfRangeException(string.Format(CultureInfo.InvariantCulture, Messages.CouldnotfindElement_0, Name));
		}
		set
		{
			// The setter swaps in the new object at the matching position and throws rather than
			// appending when no name matches.
			Name = Name.ToUpperInvariant().Trim();
			var num = Count - 1;
			var num2 = 0;
			while (true)
			{
				var num3 = num2;
				var num4 = num;
				if (num3 <= num4)
				{
					if (this[num2].Name.ToUpperInvariant().Equals(Name))
					{
						this[num2] = value;
						return;
					}

					num2++;
					continue;
				}

				break;
			}

			var num5 = Count - 1;
			var num6 = 0;
			while (true)
			{
				var num3 = num6;
				var num4 = num5;
				if (num3 <= num4)
				{
					if (this[num6].Name.ToUpperInvariant().Equals("[" + Name + "]"))
					{
						this[num6] = value;
						return;
					}

					num6++;
					continue;
				}

				break;
			}

			throw new ArgumentOutOfRangeException(string.Format(CultureInfo.InvariantCulture, Messages.CouldnotfindElement_0, Name));
		}
	}

	/// <summary>
	/// Uses the same two passes as the name indexer but returns false instead of throwing, so
	/// callers can test for a name before they index with it.
	/// </summary>
	public virtual bool Contains(string Name)
	{
		Name = Name.ToUpperInvariant().Trim();
		var num = Count - 1;
		var num2 = 0;
		while (true)
		{
			var num3 = num2;
			var num4 = num;
			if (num3 <= num4)
			{
				if (this[num2].Name.ToUpperInvariant().Equals(Name))
				{
					return true;
				}

				num2++;
				continue;
			}

			break;
		}

		var num5 = Count - 1;
		var num6 = 0;
		while (true)
		{
			var num3 = num6;
			var num4 = num5;
			if (num3 <= num4)
			{
				if (this[num6].Name.ToUpperInvariant().Equals("[" + Name + "]"))
				{
					return true;
				}

				num6++;
				continue;
			}

			break;
		}

		return false;
	}

	/// <summary>
	/// This lookup uses an exact ordinal comparison, so "size" does not find a stored "Size" here,
	/// although the name indexer would.
	/// </summary>
	public bool TryGetValue(string name, out Property value)
	{
		var arrayList = InnerList;
		var num = arrayList.Count;
		for (var i = 0; i < num; i++)
		{
			value = (Property)arrayList[i];
			if (value.Name.Equals(name, StringComparison.Ordinal))
			{
				return true;
			}
		}

		value = null;
		return false;
	}

	internal void MarkForDeath()
	{
		var arrayList = InnerList;
		var num = arrayList.Count;
		for (var i = 0; i < num; i++)
		{
			((Property)arrayList[i]).markedForDeath = true;
		}
	}

	/// <summary>
	/// RemoveAt shifts later entries down, so the index stays put after each removal and the loop
	/// bound drops by one.
	/// </summary>
	internal void Reap()
	{
		var arrayList = InnerList;
		var num = arrayList.Count;
		var i = 0;
		while (i < num)
		{
			if (((Property)arrayList[i]).markedForDeath)
			{
				arrayList.RemoveAt(i);
				num--;
			}
			else
			{
				i++;
			}
		}
	}
}
