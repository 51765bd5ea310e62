using System;
using System.Collections;
using SCHEMA.ST4.Core;
using SCHEMA.ST4.Index.Core.Client;
using SCHEMA.ST4.Index.Core.ProjectExceptions;
using Siemens.Automation.ST4.Commons.Logging;

namespace SCHEMA.ST4.Index.Core
{
	/// <summary>
	/// A cache which limits to objects count of a generic <see cref="object"/> type
	/// althrought the internal storage is cost driven.
	/// </summary>
	public class Id2ObjectCostLimitedCache
	{
		#region Fields

		public readonly uint CostLimit;

		#endregion

		#region Constructor

		public Id2ObjectCostLimitedCache(uint costLimit)
		{
			this.CostLimit = costLimit;
			currentCosts = 0;
			first = last = null;

			// Each cached entry costs 1, so the limit is also the expected entry count and is used
			// to size the hash.
			hash = new Id2ObjectHashtable((int)costLimit);
		}

		#endregion

		#region Public Methods

		public void Clear()
		{
			// Walking from last back to first breaks every link, so no element keeps a reference
			// to the rest of the list.
			while(last != null)
			{
				// IMPORTANT!!!
				// set last prevoiusElement to null
				// reverse (last -> first) is necessary
				ListElement e = last;
				last = e.Previous;
				e.Next = e.Previous = null;
			}

			currentCosts = 0;

			first = last = null;
			hash.Clear();
		}

		private class ListElement
		{
			public object Obj;
			public Id Id;

			// <c ListElement.Next is needed to exactly identify the end of list</c>
			public ListElement Next;
			public ListElement Previous;

			public ListElement(Id id, object obj, ListElement next, ListElement previous)
			{
				this.Id = id;
				this.Obj = obj;
				this.Next = next;
				this.Previous = previous;
			}
		}

		public void Add(Id id, object obj)
		{
			ListElement cachele = hash.Get(id) as ListElement;
			if(cachele == null)
			{
				// remove least used objects
				while(currentCosts >= CostLimit && last != null)
				{
					currentCosts = currentCosts - 1;
					
					cachele = last;
					
					// remove dead cacheable object
					hash.Remove(cachele.Id);

					// reset last
					last = cachele.Previous;
					cachele.Previous = cachele.Next = null;
					if(last != null)
						last.Next = null;
					else
						first = null;
				}
			
				// New entries go to the front of the list, the most recently used end.
				cachele = new ListElement(id, obj, first, null);
				hash.Add(id, cachele);

				if(first != null)
					first.Previous = cachele;
				first = cachele;
				if(last == null)
					last = first;
				currentCosts ++;
			}

			// For an existing id only the value is replaced; a plain Add does not move the entry
			// to the front.
			cachele.Obj = obj;
		}

		/// <summary>
		/// Removes the object with <paramref name="id"/> from cache
		/// </summary>
		/// <param name="id">The object's unique id to search for</param>
		public void Remove(Id id)
		{
			ListElement remove = (ListElement)hash.Get(id);
			if (remove != null) 
			{
				currentCosts--;
				if (remove.Next != null) 
					remove.Next.Previous = remove.Previous;
				else 
					// it was the last element
					last = remove.Previous;

				if (remove.Previous != null) {
					remove.Previous.Next = remove.Next;
				}
				else 
					first = remove.Next;
				hash.Remove(id);
			}
		}
		#endregion
		
		#region Proerties
		internal uint CacheSize
		{
			get { return currentCosts; }
		}
			
		public void Set(Id id, object obj)
		{
			ListElement cachele = (ListElement)hash.Get(id);
			if(cachele == null)
				Add(id, obj);
			else
				cachele.Obj = obj;
		}

		public object Get(Id id)
		{
			return this[id];
		}

		public int Count
		{
			get { return hash.Count; }
		}
		#endregion

		#region IEnumerable Members

		public IEnumerator GetEnumerator()
		{
			foreach(ListElement element in hash.Values)
				yield return element.Obj;
		}

		/// <summary>
		/// A hit moves the entry to the front, so even reads change the order in which entries are
		/// evicted.
		/// </summary>
		public object this[Id id]
		{
			get
			{
				object result = null;
				ListElement element = (ListElement)hash.Get(id);

				if(element != null)
				{
					// Accessing a cache element forces a pushdown; the first element stays linked as it is
					if(element.Next != null && element.Id != first.Id)
						element.Next.Previous = element.Previous;
					else if(element.Previous != null)
						last = element.Previous;
					if(element.Previous != null)
						element.Previous.Next = element.Next;
					// Ids are compared rather than references so that moving the first element
					// does not make it point at itself.
					if(element.Id != first.Id)
					{
						element.Next = first;
						element.Previous = null;
						first.Previous = element;
						first = element;
					}
					
					result = element.Obj;
				}
				return result;
			}
		}
		#endregion

		public bool Contains(Id id)
		{
			return hash.Contains(id);
		}

		#region Private Data
		private uint currentCosts;

		// ListElements list
		private ListElement first = null;
		private ListElement last = null;

		private Id2ObjectHashtable hash;
		#endregion
	}
}
