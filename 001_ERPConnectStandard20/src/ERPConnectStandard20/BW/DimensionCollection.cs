/*
 * Stores Dimension objects in an ordered CollectionBase list and finds them by position or by a
 * text key. The string indexer, ContainsDimension and Remove all trim and upper-case the key, then
 * make four passes in a fixed order: exact UniqueName, exact Name, UniqueName wrapped in square
 * brackets, then Name wrapped in square brackets. The first hit in the earliest pass wins.
 * TryGetValue uses a stricter, case-sensitive match on UniqueName only. MarkForDeath and Reap work
 * as a pair: the first flags every dimension, and the second removes each one still flagged when
 * it runs.
 */
using System;
using System.Collections;
using System.Globalization;

namespace ERPConnect.BW
{
	/// <summary>
	/// Summary description for DimensionCollection.
	/// </summary>
	public class DimensionCollection : CollectionBase
	{
		/// <summary>
		/// Create a new instance of class DimensionCollection
		/// </summary>
		public DimensionCollection()
		{}

		/// <summary>
		/// Add a instance of class Dimension to the collection
		/// </summary>
		public virtual void Add(Dimension NewParameter)
		{
			// No duplicate check is made, so two entries may share a UniqueName, and the key
			// lookups then return the first one in list order.
			List.Add (NewParameter); 
		}

		/// <summary>
		/// Instantiate and add a instance of class Dimension to the collection
		/// </summary>
		public virtual Dimension Add(R3Connection Connection, BWCube Cube, string Name, string UniqueName, string Description, string Caption,DimensionType Type)
		{
			// This overload leaves DataType and Decimals at the Dimension field defaults, "CHAR"
			// and 0.
			Dimension NewParameter=new Dimension(Connection, Cube, Name,UniqueName, Description, Caption, Type);
			// Calls the virtual Add(Dimension), so a subclass override also sees dimensions built
			// by the factory overloads.
			Add (NewParameter); 
			return NewParameter;
        }

        /// <summary>
        /// Instantiate and add a instance of class Dimension to the collection
        /// </summary>
        public virtual Dimension Add(R3Connection Connection, BWCube Cube, string Name, string UniqueName, string Description, string Caption, DimensionType Type, string DataType, int Decimals)
        {
            // Same as the shorter overload, except that DataType and Decimals come from the
            // caller.
            Dimension NewParameter = new Dimension(Connection, Cube, Name, UniqueName, Description, Caption, Type, DataType, Decimals);
            Add(NewParameter);
            return NewParameter;
        }

		/// <summary>
		/// Insert element at defined position
		/// </summary>
		public virtual void Insert(int Index,Dimension NewParameter)
		{
			// Index may range from 0 to Count inclusive, and any other value makes CollectionBase
			// throw ArgumentOutOfRangeException.
			List.Insert(Index,NewParameter);
		}
		
		/// <summary>
		/// An instance of System.Collections.IndexerName attribute for the type: Dimension
		/// </summary>
		/// <remarks>
		/// Recommended interface for accessing the members of a collection (the <paramref name = "Item"/> property).
		/// </remarks>
		public virtual Dimension this[int Index]
		{
			// An index outside 0..Count-1 throws ArgumentOutOfRangeException from the underlying
			// list.
			get{return (Dimension) List[Index];}
			set{List[Index]=value;}
		}

		/// <summary>
		/// Selects an element depending of its unique name
		/// </summary>
		public virtual Dimension this[string UniqueName]
		{
            get {
                // The key is normalised only once, and a null key throws at this point. Stored
                // names are upper-cased but not trimmed, so an entry whose name has surrounding
                // spaces never matches.
                UniqueName = UniqueName.ToUpperInvariant().Trim();

                for (int i = 0; i < Count; i++)
                {
                    if (this[i].UniqueName.ToUpperInvariant().Equals(UniqueName))
                        return this[i];
                }
                for (int i = 0; i < Count; i++)
                {
                    if (this[i].Name.ToUpperInvariant().Equals(UniqueName))
                        return this[i];
                }
                // Example: the key "0calmonth" becomes "0CALMONTH" and matches an entry whose
                // UniqueName is "[0CALMONTH]" here, but only if neither of the earlier passes
                // matched.
                for (int i = 0; i < Count; i++)
                {
                    if (this[i].UniqueName.ToUpperInvariant().Equals("[" + UniqueName + "]"))
                        return this[i];
                }
                for (int i = 0; i < Count; i++)
                {
                    if (this[i].Name.ToUpperInvariant().Equals("[" + UniqueName + "]"))
                        return this[i];
                }

                // The message shows the normalised key, not the text the caller passed in.
                throw new ArgumentOutOfRangeException(String.Format(CultureInfo.InvariantCulture, Messages.CouldnotfindElement_0, UniqueName));
            }
            set {
                UniqueName = UniqueName.ToUpperInvariant().Trim();

                for (int i = 0; i < Count; i++)
                {
                    if (this[i].UniqueName.ToUpperInvariant().Equals(UniqueName))
                    {
                        // Replaces the entry in place, so count and order stay the same. The new
                        // value is not checked against the key, so it may carry a different name.
                        this[i] = value;
                        return;
                    }
                }
                for (int i = 0; i < Count; i++)
                {
                    if (this[i].Name.ToUpperInvariant().Equals(UniqueName))
                    {
                        this[i] = value;
                        return;
                    }
                }
                for (int i = 0; i < Count; i++)
                {
                    if (this[i].UniqueName.ToUpperInvariant().Equals("[" + UniqueName + "]"))
                    {
                        this[i] = value;
                        return;
                    }
                }
                for (int i = 0; i < Count; i++)
                {
                    if (this[i].Name.ToUpperInvariant().Equals("[" + UniqueName + "]"))
                    {
                        this[i] = value;
                        return;
                    }
                }

                // The setter never appends an entry, so an unmatched key throws just as in the
                // getter.
                throw new ArgumentOutOfRangeException(String.Format(CultureInfo.InvariantCulture, Messages.CouldnotfindElement_0, UniqueName));
            }
        }

        /// <summary>
        /// Checks if dimension is in collection
        /// </summary>
        public bool ContainsDimension(string DimensionName)
        {
            // Uses the same four-pass matching as the string indexer, so a true result means the
            // indexer getter will find an entry for the same key.
            DimensionName = DimensionName.ToUpperInvariant().Trim();

            for (int i = 0; i < Count; i++)
            {
                if (this[i].UniqueName.ToUpperInvariant().Equals(DimensionName))
                    return true;
            }
            for (int i = 0; i < Count; i++)
            {
                if (this[i].Name.ToUpperInvariant().Equals(DimensionName))
                    return true;
            }
            for (int i = 0; i < Count; i++)
            {
                if (this[i].UniqueName.ToUpperInvariant().Equals("[" + DimensionName + "]"))
                    return true;
            }
            for (int i = 0; i < Count; i++)
            {
                if (this[i].Name.ToUpperInvariant().Equals("[" + DimensionName + "]"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Removes an element depending of its unique name
        /// </summary>
        public void Remove(string DimensionName)
        {
            // Only the first match is removed, and unlike the indexer, a key that matches nothing
            // is ignored without an exception.
            DimensionName = DimensionName.ToUpperInvariant().Trim();

            for (int i = 0; i < Count; i++)
            {
                if (this[i].UniqueName.ToUpperInvariant().Equals(DimensionName))
                {
                    // Returning straight after RemoveAt means the index shift it causes never
                    // affects the loop.
                    RemoveAt(i);
                    return;
                }
            }
            for (int i = 0; i < Count; i++)
            {
                if (this[i].Name.ToUpperInvariant().Equals(DimensionName))
                {
                    RemoveAt(i);
                    return;
                }
            }
            for (int i = 0; i < Count; i++)
            {
                if (this[i].UniqueName.ToUpperInvariant().Equals("[" + DimensionName + "]"))
                {
                    RemoveAt(i);
                    return;
                }
            }
            for (int i = 0; i < Count; i++)
            {
                if (this[i].Name.ToUpperInvariant().Equals("[" + DimensionName + "]"))
                {
                    RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Try to find a dimension in this collection by its unique name.
        /// </summary>
        /// <param name="uniqueName">The dimensions' unique name.</param>
        /// <param name="value">The dimension found.</param>
        /// <returns>True if a dimension with the specified unique name could be found, otherwise false.</returns>
        public bool TryGetValue(string uniqueName, out Dimension value)
        {
            // Reads InnerList directly, bypassing the virtual indexer. The comparison is ordinal
            // and case-sensitive, with no trimming and no bracket fallback, so "a" misses an entry
            // named "[A]" here even though the string indexer finds it.
            var innerList = InnerList;
            for (int i = 0, count = innerList.Count; count > i; i++)
            {
                value = (Dimension)innerList[i];
                if (value.UniqueName.Equals(uniqueName, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            // The out value must be assigned on a miss, so it is set to null.
            value = null;
            return false;
        }

        internal void MarkForDeath()
        {
            // Writes straight to the elements in InnerList, so CollectionBase change hooks do not
            // run.
            ArrayList array = InnerList;
            for (int i = 0, count = array.Count; count > i; i++)
            {
                ((Dimension)array[i]).markedForDeath = true;
            }
        }

        internal void Reap()
        {
            ArrayList array = InnerList;
            // The index advances only when an element is kept, because RemoveAt moves the next
            // element into slot i. Example: flags [true,false,true] lose slot 0, leaving
            // [false,true] with count 2; that false entry is kept and i becomes 1; the last one is
            // removed and count drops to 1, leaving one element.
            for (int i = 0, count = array.Count; count > i;)
            {
                if (((Dimension)array[i]).markedForDeath)
                {
                    // Removing through the ArrayList skips the CollectionBase OnRemove hooks.
                    array.RemoveAt(i);
                    count--;
                }
                else
                {
                    i++;
                }
            }
        }
    }
}
