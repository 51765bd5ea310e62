/*
 * Maps 64-bit ids to non-null objects in one slot array, using open addressing with double
 * hashing. A probe starts at the hash modulo the prime table length and advances by a step taken
 * from the hash's higher bits. Bit 63 of a slot's key is a chain marker: it means another entry
 * probed past this slot, so lookups continue past it instead of stopping. A removed entry on a
 * chain becomes a shared sentinel value, while an unchained one becomes empty. Before an insert,
 * the table grows to a larger prime once the live count reaches 70% of its length, and every chain
 * is rebuilt.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using SCHEMA.ST4.Core;
using SCHEMA.ST4.Index.Core.ProjectExceptions;
using Siemens.Automation.ST4.Commons.Logging;

namespace SCHEMA.ST4.Index.Core
{
	/// <summary>
	/// Hashtable implementation with fast access: Get(Id)/Get(long)
	/// Uses open addressing collision resolution policy
	/// Possible to use long as data key: faster and less resource consuming than object
	/// </summary>
	public sealed class Id2ObjectHashtable
	{
        public Id2ObjectHashtable()
			: this(0)
		{
		}

        public Id2ObjectHashtable(int capacity)
		{
			if (capacity < 0)
			{
                IndexCoreAssertion exception = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0037);
                Logger.Log(GetType(), exception);
				throw exception;
			}
			// A capacity of 0 becomes 1, and ToPrime rounds it up to the first tabled prime, so
			// the smallest table has 11 slots.
			if (capacity == 0) 
                capacity ++;
			int arrLen = ToPrime(capacity);
			SetTable(new Slot[arrLen]);
			inUse = 0;
		}
		
		public int Count
		{
			get { return inUse; }
		}

		public object Get(Id id)
		{
			// Id keys are reduced to their long value, so an Id and its long value address the
			// same entry.
			return GetImpl(id.GetValue());
		}

		public object Get(long id)
		{
			return GetImpl(id);
		}

        public void Add(long id, object obj)
        {
            PutImpl(id, obj, false);
        }
		public void Add(Id id, object obj)
		{
            PutImpl(id.GetValue(), obj, false);
        }

		public void Set(Id id, object obj)
		{
            // Unlike Add, replaces the value of an existing key instead of throwing.
            PutImpl(id.GetValue(), obj, true);
		}

		public void Clear()
		{
			// Resets every slot, chain markers included, but keeps the current array length and
			// threshold.
			for (int i = 0; i < table.Length; i++)
			{
				table[i].Key = 0;
				table[i].Val = null;
			}
			inUse = 0;
		}

		public bool Contains(Id id)
		{
			object obj = GetImpl(id.GetValue());
			// Stored values are meant to be non-null, so a null from the lookup is read as the id
			// being absent.
			return null != obj;
		}

		public void Remove(Id id)
		{
			long lid = id.GetValue();
			int  i   = Find(lid);
			if (i < 0)
				return;

			// Clearing the id bits keeps only the chain marker. A chained slot becomes the removed
			// sentinel so probes for entries placed beyond it still pass it, while an unchained
			// slot becomes empty and ends probes there.
			long key   = table[i].Key;
			key       &= Id2ObjectHashtable.CHAIN_MARKER;
			table[i].Key = key;
			table[i].Val = key != 0 ? Id2ObjectHashtable.REMOVED_MARKER : null;
			inUse--;
		}

		public IEnumerable Values
		{
			get { return new ValuesImpl(this); }
		}

		private void AdjustThreshold()
		{
			int arrLen = table.Length;
			// For 11 slots the threshold is 11 * 7 / 10 = 7, so the eighth insert first grows the
			// table.
			threshold  = arrLen * 7 / 10; // 70%
			if (threshold >= arrLen) 
				threshold = arrLen - 1;
		}

		private void SetTable(Slot[] table)
		{
			if (table == null)
            {
                IndexCoreAssertion exception = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0038);
                Logger.Log(GetType(), exception);
            }
			this.table = table;
			AdjustThreshold();
		}

		private int Find(long id)
		{
			// Returns the slot index of a live entry for id, or -1, following the same probe
			// sequence as GetImpl so that Remove finds exactly what Get finds.
			uint length = (uint)table.Length;
			int hash = id.GetHashCode();
			uint _hash = (uint)hash;
			// The step lies in 1..length-1 and the length is prime, so within length steps the
			// probe visits every slot once. Example with 11 slots and id 100: start at 100 % 11 =
			// 1, step 1 + ((100 >> 5) + 1) % 10 = 5, next slot 105 % 11 = 6.
			uint _step = 1 + (((_hash >> OA_SHIFT) + 1) % (length - OA_LENGTH));
			for (int i = 0; i < length; i++)
			{
				uint pos = _hash % length;
				object val = table[pos].Val;
				long key = table[pos].Key;
				// An empty slot ends the chain; the removed sentinel is not null, so the probe
				// steps over it.
				if (val == null) 
					return -1;
				if ((id == (key & Id2ObjectHashtable.KEY_MASK))
					&& (Id2ObjectHashtable.REMOVED_MARKER != val)) 
					return (int)pos;
				// Without the chain marker no entry was ever placed past this slot, so the id
				// cannot lie further on.
				if ((key & Id2ObjectHashtable.CHAIN_MARKER) == 0) 
					return -1;
				_hash += _step;
			}
			return -1;
		}

		/// <summary>
		/// Same probe as Find, but returns the stored value instead of the slot index.
		/// </summary>
		private object GetImpl(long id)
		{
			uint length = (uint)table.Length;
			int hash = id.GetHashCode();
			uint _hash = (uint)hash;
			uint _step = 1 + (((_hash >> OA_SHIFT) + 1) % (length - OA_LENGTH));
			for (int i = 0; i < length; i++)
			{
				uint pos = _hash % length;
				long key = table[pos].Key;
				object val = table[pos].Val;
				if (val == null) 
					return null;
				if ((id == (key & KEY_MASK)) 
					&& (REMOVED_MARKER != val)) 
					return val;
				if ((key & CHAIN_MARKER) == 0) 
					return null;
				_hash += _step;
			}
			return null;
		}

		private void Rehash()
		{
			int  oldSize = table.Length;
			// Doubles the size, adds one and rounds up to the next tabled prime; for example 11
			// slots give 23, which becomes 37 because 19 is smaller than 23.
			uint newSize = (uint)ToPrime((oldSize << 1) | 1);
			Slot[] newTable = new Slot[newSize];
			for (int i = 0; i < oldSize; i++)
			{
				object obj = table[i].Val;
				// Removed sentinels are not copied, so a rehash also drops the chain links they
				// kept alive.
				if ((null != obj) && (REMOVED_MARKER != obj))
				{
					long id = table[i].Key & KEY_MASK;
					int hash = id.GetHashCode();
					uint _hash = (uint)hash;
					uint _step = 1 + (((_hash >> OA_SHIFT) + 1) % (newSize - OA_LENGTH));

					while (true)
					{
						uint pos = _hash % newSize;
						if (newTable[pos].Val == null)
						{
							newTable[pos].Val = obj;
							// Only the id bits are copied; chain markers are rebuilt in the new
							// table as later entries probe past occupied slots.
							newTable[pos].Key = id;
							break;
						}
						else 
							newTable[pos].Key |= CHAIN_MARKER;
						_hash += _step;
					}
				}
			}			
			SetTable(newTable);
		}

		private void PutImpl(long id, object val, bool overwrite)
		{
			// Values must be non-null because null marks an empty slot, and ids may not use bit
			// 63, which is reserved for the chain marker.
			if (null == val || (id & CHAIN_MARKER) != 0)
			{
                IndexCoreAssertion exception = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0039);
                Logger.Log(GetType(), exception);
            }
			uint length = (uint)table.Length;
			// Growth happens before probing, so the probe below runs on the final table.
			if (inUse >= threshold)
			{
				Rehash();
				length = (uint)table.Length;
			}

			int hash = id.GetHashCode();
			uint _hash = (uint)hash;
			uint _step = 1 + (((_hash >> OA_SHIFT) + 1) % (length - OA_LENGTH));
			// Remembers the first reusable slot: either a removed sentinel still on a chain, or
			// the empty or unchained slot that ends the probe.
			int first_free = -1;
			for (int i = 0; i < length; i++)
			{
				uint pos = _hash % length;
				if (first_free == -1 && table[pos].Val == REMOVED_MARKER && (table[pos].Key & CHAIN_MARKER) != 0)
					first_free = (int)pos;
				// A null slot or an unchained removed slot ends the chain, so the id cannot be
				// stored further on.
				if (table[pos].Val == null || (table[pos].Val == REMOVED_MARKER && (table[pos].Key & CHAIN_MARKER) == 0))
				{
					if (first_free == -1)
						first_free = (int)pos;
					break;
				}
				if ((table[pos].Key & KEY_MASK) == id)
				{
					// Set replaces the value in place and Add throws for an existing key; inUse is
					// unchanged either way.
					if (overwrite || table[pos].Val == null || table[pos].Val == REMOVED_MARKER)
						table[pos].Val = val;
					else
					{
						throw new ArgumentException("Key duplication when adding: " + id);
					}
					return;
				}
				// Slots passed before any free slot is found get the chain marker, so lookups of
				// this id continue beyond them.
				if (first_free == -1)
					table[pos].Key |= CHAIN_MARKER;
				_hash += _step;
			}
			if (first_free == -1 || (table[first_free].Key & KEY_MASK) != 0)
			{
                IndexCoreAssertion exception = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0040);
                Logger.Log(GetType(), exception);
            }
			table[first_free].Val = val;
			// The OR keeps the chain marker of a reused slot while writing the id bits.
			table[first_free].Key |= id;
			inUse++;
		}

		private static bool TestPrime(int x)
		{
			// Odd numbers are trial-divided by odd divisors up to their square root; among even
			// numbers only 2 passes.
			if ((x & 1) != 0)
			{
				for (int n = 3; n <= Math.Sqrt(x); n += 2)
				{
					if (x % n == 0)
						return false;
				}
				return true;
			}
			return x == 2;
		}

		private static int CalcPrime(int x)
		{
			// Reached only beyond the last tabled prime; scans odd candidates upward, starting
			// from the odd number just below x rounded down to even.
			for (int i = (x & (~1)) - 1; i < int.MaxValue; i += 2)
			{
				if (TestPrime(i)) 
					return i;
			}
			return x;
		}

		private static int ToPrime(int x)
		{
			// Returns the first tabled prime that is not below x.
			for (int i = 0; i < primeTbl.Length; i++)
			{
				if (x <= primeTbl[i])
					return primeTbl[i];
			}
			return CalcPrime(x);
		}

        /// <summary>
        /// Key holds the id in its lower 63 bits and the chain marker in bit 63; Val is null when
        /// empty, the removed sentinel, or the stored object.
        /// </summary>
        struct Slot
        {
            public object Val;
            public long   Key;
        }

		/// <summary>
		/// Walks the slot array it was given in slot order, skipping empty and removed slots, and
		/// yields values, not keys.
		/// </summary>
		class ValueEnumerator : IEnumerator
		{
			private Slot[] table;
			private int    pos;

			public ValueEnumerator(Slot[] table)
			{
				this.table = table;
				this.pos   = -1;
			}

			public void Reset()
			{
				this.pos = -1;
			}

			public object Current
			{
				get
				{
					return(table[pos].Val);
				}
			}

			public bool MoveNext()
			{
				while ((++pos < table.Length) && (table[pos].Val == null || table[pos].Val == REMOVED_MARKER)) ;
				return pos < table.Length;
			}
		}

		class ValuesImpl : IEnumerable
		{
			private Id2ObjectHashtable table;
			public ValuesImpl(Id2ObjectHashtable table)
			{	
				this.table = table;
			}
			public IEnumerator GetEnumerator()
			{
				// Captures the array current at this call; a later Rehash replaces the table, and
				// this enumerator keeps walking the old array.
				return new ValueEnumerator(table.table);
			}
		}


		private const long CHAIN_MARKER = (long)1 << 63;
		private const long KEY_MASK = long.MaxValue;
		private const int OA_SHIFT = 5;
		private const uint OA_LENGTH = 1;
		/// <summary>
		/// Compared by reference, so no stored value can be mistaken for it.
		/// </summary>
		private static readonly object REMOVED_MARKER = new object();

		private int inUse;
		private Slot[] table;
		private int threshold;

		private static int[] primeTbl = { 
			11, 
			19, 
			37,
			73, 
			109,
			163,
			251,
			367,
			557,
			823,
			1237,
			1861,
			2777,
			4177,
			6247,
			9371,
			14057, 
			21089, 
			31627,
			47431,
			71143, 
			106721,
			160073,
			240101,
			360163,
			540217,
			810343,
			1215497,
			1823231,
			2734867,
			4102283,
			6153409,
			9230113,
			13845163,
		};
    }
}
