/*
 * Keeps BWVariable objects in a CollectionBase list and finds them by position or by name. A name
 * lookup upper-cases and trims the key and compares it with each upper-cased stored name. If
 * nothing matches, it tries again with the key wrapped in square brackets, and it throws
 * ArgumentOutOfRangeException when both passes fail. MarkForDeath and Reap work as a pair: the
 * first flags every variable, and the second removes those still flagged.
 */
using System;
using System.Collections;
using System.Globalization;
using ERPConnect.Queries;

#nullable disable
namespace ERPConnect.BW;

public class BWVariableCollection : CollectionBase
{
	public BWVariableCollection()
	{
	}

	public virtual void Add(BWVariable NewParameter)
	{
		List.Add(NewParameter);
	}

	/// <summary>
	/// Creates the variable and appends it. For Interval variables it then sets SingleRange.Option
	/// to Between; variables built directly through the constructor don't get this.
	/// </summary>
	public virtual BWVariable Add(BWCube Cube, string Name, string Caption, string DataType, bool Required, BWVariableSelectionType SelectionType, string ReferenceDimensionName, BWVariableType Type)
	{
		var bWVariable = new BWVariable(Cube, Name, Caption, DataType, Required, SelectionType, ReferenceDimensionName, Type);
		Add(bWVariable);
		if (SelectionType == BWVariableSelectionType.Interval)
		{
			bWVariable.SingleRange.Option = RangeOption.Between;
		}

		return bWVariable;
	}

	public virtual void Insert(int Index, BWVariable NewParameter)
	{
		List.Insert(Index, NewParameter);
	}

	public virtual BWVariable this[int Index]
	{
		get
		{
			var result = (BWVariable)List[Index];
			return result;
		}
		set
		{
			List[Index] = value;
		}
	}

	public virtual BWVariable this[string Name]
	{
		get
		{
			// Only the key is trimmed; stored names are only upper-cased. For example, " var1 "
			// becomes "VAR1", which matches a stored "Var1" in the first pass or a stored "[var1]"
			// in the second.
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

			// The bracketed pass runs only after the plain pass has found nothing, so a plain-name
			// match always wins over a bracketed one.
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
			// The setter replaces the element it finds in place and keeps its position. It never
			// adds a new element, and it throws when neither pass matches.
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

	public override string ToString()
	{
		// Produces a count line and then one line per variable, each from BWVariable.ToString and
		// ended with CRLF.
		var text = Count.ToString(CultureInfo.InvariantCulture) + " Variables\r\n";
		var num = Count - 1;
		for (var i = 0; i <= num; i++)
		{
			text = text + this[i] + "\r\n";
		}

		return text;
	}

	/// <summary>
	/// Removes only the first match, using the same two-pass lookup as the name indexer, and throws
	/// if no variable matches.
	/// </summary>
	public virtual void Remove(string Name)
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
					RemoveAt(num2);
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
					RemoveAt(num6);
					return;
				}

				num6++;
				continue;
			}

			break;
		}

		throw new ArgumentOutOfRangeException(string.Format(CultureInfo.InvariantCulture, Messages.CouldnotfindElement_0, Name));
	}

	/// <summary>
	/// Unlike the indexer, this lookup is case-sensitive, and it does not trim or try the bracketed
	/// form. A miss returns false and a null value instead of throwing.
	/// </summary>
	public bool TryGetValue(string name, out BWVariable value)
	{
		var arrayList = InnerList;
		var num = arrayList.Count;
		for (var i = 0; i < num; i++)
		{
			value = (BWVariable)arrayList[i];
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
			((BWVariable)arrayList[i]).markedForDeath = true;
		}
	}

	/// <summary>
	/// RemoveAt moves later items down one place, so the index advances only when nothing was
	/// removed and the bound shrinks after each removal. Variables whose flag was cleared after
	/// MarkForDeath survive.
	/// </summary>
	internal void Reap()
	{
		var arrayList = InnerList;
		var num = arrayList.Count;
		var i = 0;
		while (i < num)
		{
			if (((BWVariable)arrayList[i]).markedForDeath)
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
