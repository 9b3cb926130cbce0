using System;
using System.Collections;
using System.Globalization;

namespace ERPConnect.BW
{
	/// <summary>
	/// Summary description for HierarchyCollection.
	/// </summary>
	public class HierarchyCollection : CollectionBase
	{
		/// <summary>
		/// Create a new instance of class HierarchyCollection
		/// </summary>
		public HierarchyCollection()
		{}

		/// <summary>
		/// Add a instance of class Hierarchy to the collection
		/// </summary>
		public virtual void Add(Hierarchy NewParameter)
		{
			// No duplicate check. With repeated unique names, name lookups return the first.
			List.Add (NewParameter); 
		}

		/// <summary>
		/// Instantiate and add a instance of class Hierarchy to the collection
		/// </summary>
		public virtual Hierarchy Add(Dimension Dimension,string Name, string UniqueName, string Caption)
		{
			Hierarchy NewParameter=new Hierarchy(Dimension,Name,UniqueName,Caption);
			Add (NewParameter); 
			return NewParameter;
		}

		/// <summary>
		/// Insert element at defined position
		/// </summary>
		public virtual void Insert(int Index,Hierarchy NewParameter)
		{
			// Index may range from 0 to Count. Outside that range, CollectionBase throws
			// ArgumentOutOfRangeException.
			List.Insert(Index,NewParameter);
		}
		
		/// <summary>
		/// An instance of System.Collections.IndexerName attribute for the type: Hierarchy
		/// </summary>
		/// <remarks>
		/// Recommended interface for accessing the members of a collection (the <paramref name = "Item"/> property).
		/// </remarks>
		public virtual Hierarchy this[int Index]
		{
			get{return (Hierarchy) List[Index];}
			set{List[Index]=value;}
		}
		
		/// <summary>
		/// Selects an element depending of its name
		/// </summary>
        public virtual Hierarchy this[string UniqueName]
        {
            get {
                // The key is trimmed and upper-cased with the invariant culture. Four passes run
                // in order: unique name, name, bracketed unique name, bracketed name. The earliest
                // pass wins. A null key throws NullReferenceException.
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

                // The message carries the normalized key.
                throw new ArgumentOutOfRangeException(String.Format(CultureInfo.InvariantCulture, Messages.CouldnotfindElement_0, UniqueName));
            }
            set {
                // Same pass order as the getter. Replaces the first match in place, and throws
                // instead of adding when nothing matches.
                UniqueName = UniqueName.ToUpperInvariant().Trim();

                for (int i = 0; i < Count; i++)
                {
                    if (this[i].UniqueName.ToUpperInvariant().Equals(UniqueName))
                    {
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
                throw new ArgumentOutOfRangeException(String.Format(CultureInfo.InvariantCulture, Messages.CouldnotfindElement_0, UniqueName));
            }
        }

        /// <summary>
        /// Checks if hierarchy is in collection
        /// </summary>
        public bool ContainsHierarchy(string HierarchyName)
        {
            // Same four-pass matching as the string indexer, returning false instead of throwing.
            HierarchyName = HierarchyName.ToUpperInvariant().Trim();

            for (int i = 0; i < Count; i++)
            {
                if (this[i].UniqueName.ToUpperInvariant().Equals(HierarchyName))
                    return true;
            }
            for (int i = 0; i < Count; i++)
            {
                if (this[i].Name.ToUpperInvariant().Equals(HierarchyName))
                    return true;
            }
            for (int i = 0; i < Count; i++)
            {
                if (this[i].UniqueName.ToUpperInvariant().Equals("[" + HierarchyName + "]"))
                    return true;
            }
            for (int i = 0; i < Count; i++)
            {
                if (this[i].Name.ToUpperInvariant().Equals("[" + HierarchyName + "]"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Try to find a hierarchy in this collection by its unique name.
        /// </summary>
        /// <param name="uniqueName">The hierarchies' unique name.</param>
        /// <param name="value">The hierarchy found.</param>
        /// <returns>True if a hierarchy with the specified unique name could be found, otherwise false.</returns>
        public bool TryGetValue(string uniqueName, out Hierarchy value)
        {
            // Exact ordinal, case-sensitive match on UniqueName only, with no trimming, brackets
            // or Name fallback.
            var innerList = InnerList;
            for (int i = 0, count = innerList.Count; count > i; i++)
            {
                value = (Hierarchy)innerList[i];
                if (value.UniqueName.Equals(uniqueName, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Flags every hierarchy. Reap then removes those whose flag was not cleared in between.
        /// </summary>
        internal void MarkForDeath()
        {
            ArrayList array = InnerList;
            for (int i = 0, count = array.Count; count > i; i++)
            {
                ((Hierarchy)array[i]).markedForDeath = true;
            }
        }

        internal void Reap()
        {
            ArrayList array = InnerList;
            // The index advances only when an item is kept, because RemoveAt shifts the next item
            // into slot i. Working on InnerList skips CollectionBase's OnRemove hooks.
            for (int i = 0, count = array.Count; count > i; )
            {
                if (((Hierarchy)array[i]).markedForDeath)
                {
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
