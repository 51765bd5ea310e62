using System;
using System.Collections;
using System.Collections.Generic;

using static SCHEMA.ST4.Core.StObject;

namespace SCHEMA.ST4.Index.Core.Client {
	/// <summary>
	/// This class is used to cache values. It is a hashtable where the ratio of cost value at the element
	/// and the cost limit of the cache defines the lifetime of an element. An element is discarded if the
	/// sum of costs of the youngest elements is greater than the cost limit. Otherwise, no element is discarded.
	/// Therefore, elements which a mass which is greater than the cost limit are discarded at first. 
	/// </summary>
	internal class CostLimitedCache
	{
		/// <summary>
		/// Node of a doubly linked list ordered newest first; first is the newest, last the oldest.
		/// </summary>
		private class ListElement
		{
			private object element;
			private int cost;
			private object key;

			public ListElement Next;
			public ListElement Previous;

			public ListElement(object element, int cost, 
				object key, 
				ListElement next, ListElement previous)
			{
				this.element = element;
				this.cost = cost;
				this.key = key;
				this.Next = next;
				this.Previous = previous;
			}

			public object Element { get { return this.element; } }
			public int Cost { get { return this.cost; } }
			public object Key { get { return this.key; } }
		}

		private int costLimit;
		private int currentCosts;

		private Hashtable elementTable;

		private ListElement first;
		private ListElement last;

		/// <summary>
		/// Creates a new cost limited cache whose value can be positive integer value.
		/// </summary>
		/// <param name="costLimit">defines the costLimit of the cache.</param>
		public CostLimitedCache(int costLimit) {
			this.costLimit = costLimit;

			this.currentCosts = 0;
			this.elementTable = new Hashtable();
			this.first = last = null;
		}

		/// <summary>
		/// Defines or replaces a value in the cache that referes to a specific key.
		/// </summary>
		/// <param name="key">key that is used to refer to the data. Typically a string, but not necessary.</param>
		/// <param name="val">data to be inserted into the cache.</param>
		/// <param name="cost">the cost of the data.</param>
		public void Add(object key, object val, int cost) {
			// Any existing entry for the key is removed first, so its cost is not counted twice.
			Invalidate(key);

			// Oldest entries are removed until the new cost fits. If the cost alone exceeds the
			// limit, the cache is emptied and the entry is still added, which leaves the total
			// over the limit.
			while(((this.currentCosts + cost) > this.costLimit) &&
				this.last != null)
			{
				this.currentCosts -= last.Cost;

				this.elementTable.Remove(last.Key);

				this.last = last.Previous;
				if(this.last != null)
					this.last.Next = null;
				else
					this.first = null;
			}

			ListElement le = new ListElement(val, cost, key, this.first, null);

			if(first != null)
				this.first.Previous = le;

			// The table and the list head are set to the same node.
			this.elementTable[key] = this.first = le;

			// The first entry in an empty cache is both head and tail.
			if(this.last == null) {
				this.last = this.first;
			}

			this.currentCosts += cost;
		}

		private int CountFromFirst() {
			int count = 0;
			ListElement el = first;
			while(el != null) {
				el = el.Next;
				count++;
			}
			return count;
		}

		private int CountFromLast() {
			int count = 0;
			ListElement el = last;
			while(el != null) {
				el = el.Previous;
				count++;
			}
			return count;
		}

		/// <summary>
		/// Invalidates the value that was refered to the specified key.
		/// </summary>
		/// <param name="key">key that is used to refer to the data. Typically a string, but not necessary.</param>
		public void Invalidate(object key) {
			// An unknown key does nothing.
			ListElement le = (ListElement)this.elementTable[key];

			if(le != null) {
				this.elementTable.Remove(key);
				this.currentCosts -= le.Cost;

				// Links the neighbours together, moving head or tail when the node sits at an end.
				if(le.Next != null)
					le.Next.Previous = le.Previous;
				else
					this.last = le.Previous;

				if(le.Previous != null)
					le.Previous.Next = le.Next;
				else
					this.first = le.Next;
			}
		}

		internal int CacheSize {
			get { return this.elementTable.Count; }
		}

		/// <summary>
		/// Defines the costLimit accroding to the creation of the CostLimitedCache.
		/// </summary>
		public int CostLimit {
			get { return this.costLimit; }
			set { this.costLimit = value; }
		}

		/// <summary>
		/// Defines the acces method of the cache (readonly). It returns the value that is refered to the specified
		/// key.
		/// </summary>
		public object this[object key] {
			// Reading neither refreshes the entry nor changes its order, so eviction stays
			// strictly by insertion order.
			get {
				ListElement el = (ListElement)this.elementTable[key];

				return (el != null)? el.Element : null;
			}
		}
	}
}
