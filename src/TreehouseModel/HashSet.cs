using System;
using System.Collections;
using System.Collections.Generic;

namespace TreehouseModel
{
	/// <summary>
	/// A set of unique items, compared with the default comparer, that also gives its first item
	/// in enumeration order through the First property.
	/// </summary>
	/// <typeparam name="T">The type of the items.</typeparam>
	[Serializable]
	public class HashSet<T> : IEnumerable<T>
	{
		private System.Collections.Generic.HashSet<T> items = new System.Collections.Generic.HashSet<T>();

		/// <summary>
		/// The number of items in the set.
		/// </summary>
		public int Count
		{
			get { return items.Count; }
		}

		/// <summary>
		/// The first item in enumeration order, or the default value (null) if the set is empty.
		/// </summary>
		public T First
		{
			get
			{
				foreach (T item in items)
				{
					return item;
				}
				return default(T);
			}
		}

		/// <summary>
		/// Add an item. An item already in the set is left as it is.
		/// </summary>
		/// <param name="item">The item to add.</param>
		/// <returns>True if the item was added, false if it was already there.</returns>
		public bool Add(T item)
		{
			return items.Add(item);
		}

		/// <summary>
		/// Remove an item.
		/// </summary>
		/// <param name="item">The item to remove.</param>
		/// <returns>True if the item was removed, false if it was not in the set.</returns>
		public bool Remove(T item)
		{
			return items.Remove(item);
		}

		/// <summary>
		/// Is the item in the set?
		/// </summary>
		/// <param name="item">The item to look for.</param>
		public bool Contains(T item)
		{
			return items.Contains(item);
		}

		/// <summary>
		/// Remove all items.
		/// </summary>
		public void Clear()
		{
			items.Clear();
		}

		public IEnumerator<T> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
