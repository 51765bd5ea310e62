/*
 * Wraps an ArrayList as a list that refuses duplicates on Add. When the value is already present,
 * Add returns -1 instead of an index. The other members pass straight through to the inner list.
 */
using System;
using System.Collections;


namespace SCHEMA.ST4.Index.Core
{
	public class LongHash:IList						 
	{
		private ArrayList collection;
		public LongHash()
		{
			collection=new ArrayList();
		}

		#region IList Members

		public bool IsReadOnly
		{
			get
			{
				return false;
			}
		}

		public void RemoveAt(int index)
		{
			collection.RemoveAt(index);
		}

		public object this[int index]
		{
			get
			{
				return collection[index];
			}
			set
			{
			}
		}

		public void Insert(int index, object value)
		{
			// Unlike Add, Insert places the value without checking whether it is already present.
			collection.Insert(index,value);
		}

		public void Remove(object value)
		{
			collection.Remove(value);
		}

		public bool Contains(object value)
		{
			return collection.Contains(value);
		}

		public void Clear()
		{
			collection.Clear();
		}

		public int IndexOf(object value)
		{
			return collection.IndexOf(value);
		}

		public int Add(object value)
		{
			// Contains compares values with Equals across the whole list, so each Add costs a
			// linear scan.
			if(!collection.Contains(value))
				return collection.Add(value);
			return -1;
		}

		public bool IsFixedSize
		{
			get
			{
				return false;
			}
		}

		#endregion

		#region ICollection Members
		public void CopyTo(Array array, int index)
		{
			collection.CopyTo(array,index);
		}

		public bool IsSynchronized
		{
			get
			{
				return false;
			}
		}

		public int Count
		{
			get
			{
				return collection.Count;
			}
		}

		public object SyncRoot
		{
			get
			{
				return collection.SyncRoot;
			}
		}

		#endregion

		#region IEnumerable Members

		public System.Collections.IEnumerator GetEnumerator()
		{
			return collection.GetEnumerator();
		}

		#endregion
	}
}
