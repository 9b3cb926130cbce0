using System;
using System.Collections;
using System.Collections.Generic;

namespace Wellano.Common
{
	/// <summary>
	/// A list whose items can also be found by their name (ordinal comparison).
	/// </summary>
	internal sealed class NamedList<T> : IList<T> where T : IHasName
	{
		private readonly List<T> items;

		public NamedList()
		{
			this.items = new List<T>();
		}

		public NamedList(int capacity)
		{
			this.items = new List<T>(capacity);
		}

		public NamedList(IEnumerable<T> collection)
		{
			this.items = new List<T>(collection);
		}

		public int Count
		{
			get { return this.items.Count; }
		}

		bool ICollection<T>.IsReadOnly
		{
			get { return false; }
		}

		public T this[int index]
		{
			get { return this.items[index]; }
			set { this.items[index] = value; }
		}

		/// <summary>
		/// Gets the item with the given name, or replaces it (adds it if there is none).
		/// </summary>
		public T this[string name]
		{
			get
			{
				if (this.TryGetIndex(name, out int index))
					return this.items[index];
				throw new KeyNotFoundException("'" + name + "' not found");
			}
			set
			{
				if (this.TryGetIndex(name, out int index))
					this.items[index] = value;
				else
					this.items.Add(value);
			}
		}

		public bool TryGetIndex(string name, out int index)
		{
			for (int i = 0; i < this.items.Count; i++)
			{
				var item = this.items[i];
				if (item != null && string.Equals(item.Name, name, StringComparison.Ordinal))
				{
					index = i;
					return true;
				}
			}
			index = -1;
			return false;
		}

		public bool TryGetValue(string name, out T value)
		{
			if (this.TryGetIndex(name, out int index))
			{
				value = this.items[index];
				return true;
			}
			value = default(T);
			return false;
		}

		public void SwitchPlaces(int first, int second)
		{
			var item = this.items[first];
			this.items[first] = this.items[second];
			this.items[second] = item;
		}

		public void Add(T item)
		{
			this.items.Add(item);
		}

		public void Insert(int index, T item)
		{
			this.items.Insert(index, item);
		}

		public void RemoveAt(int index)
		{
			this.items.RemoveAt(index);
		}

		public void RemoveAt(string name)
		{
			if (this.TryGetIndex(name, out int index))
				this.items.RemoveAt(index);
		}

		public bool Remove(T item)
		{
			return this.items.Remove(item);
		}

		public void Clear()
		{
			this.items.Clear();
		}

		public bool Contains(T item)
		{
			return this.items.Contains(item);
		}

		public int IndexOf(T item)
		{
			return this.items.IndexOf(item);
		}

		public void CopyTo(T[] array, int arrayIndex)
		{
			this.items.CopyTo(array, arrayIndex);
		}

		public IEnumerator<T> GetEnumerator()
		{
			return this.items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
	}
}
