using System;
using SCHEMA.ST4.Index.Core.ProjectExceptions;

using SCHEMA.ST4.Core;
using static SCHEMA.ST4.Core.StObject;

namespace SCHEMA.ST4.Index.Core.Client {

/// <summary>
/// Fixed-size table split into buckets of 8 slots (1 &lt;&lt; overflowArea). An id can live only in
/// its own bucket; when the bucket is full, the slot with the lowest access count is replaced.
/// </summary>
internal class CostLimitedObjectCache2 {
	struct Slot {			//as small as possible to fit into cache
		public				Id				Id;
		public	object						Val;
		public	int						AccessCounter;
	}

	private int				size;				//Length of slot array
	private int				inUse;				//# slots with val != null
	private	Slot[]				table;
	private static int			overflowArea = 3;
							
	public CostLimitedObjectCache2(int capacity) {
		//Set size to be the smallest power of 2 to accomodate capacity
		if (capacity < 100)
			throw new ArgumentException("must be greater or equal 100", "capacity");
		// Bucket count is a power of two, at least 16. Example: capacity 50000 gives 50000 >> 3 =
		// 6250, so 8192 buckets and 65536 slots.
		size = 16;
		while (size < (capacity >> overflowArea))
			size <<= 1;
		table = new Slot [size << overflowArea];
		inUse = 0;
	}
	
	public int Count {	
		get { return inUse; }
	}

	public object Get(Id id) {
		// Masking with size-1 picks the bucket, which works only because size is a power of two;
		// shifting by 3 gives its first slot.
		int i = (id.GetHashCode() & (size - 1)) << overflowArea;
		for (int j = i; j < (i + (1 << overflowArea)); j++) {
			object val = table[j].Val;
			if (val != null) {
			  if (id == table[j].Id) {
					// The hit count guards the entry against later replacement in this bucket.
					table[j].AccessCounter++;
					return val;
				}
			}
		}
		return null;
	}

	public void Set(Id id, object obj) {
		PutImpl(id, obj);
	}

	public void Add(Id id, object obj) {
		PutImpl(id, obj);
	}

	public void Clear() {
		for (int i = 0; i < table.Length; i++)
			table[i].Val = null;
		inUse = 0;
	}

	public bool Contains(Id id) {
		return Get(id) != null;
	}

	public void Remove(Id id) {
		int i = (id.GetHashCode() & (size - 1)) << overflowArea;
		for (int j = i; j < (i + (1 << overflowArea)); j++)
		{
			if (table[j].Val != null) {
				if (id == table[j].Id) {
					// A removed slot becomes free again at once, because lookups scan the whole
					// bucket and do not stop at an empty slot.
					table[j].Val = null;
									//set marker "removed" (again, as small and fast as possible)
					inUse--;		//Decrement number of active slots
					return; 
				}
			}
		}
	}

	//Implement methods that work on Objects

	private void PutImpl(Id id, object obj) {
		if (obj == null)
			throw new ArgumentNullException("val");
		int h = (id.GetHashCode() 
			  & (size - 1)) << overflowArea;
		int i,j;
		// An entry for the id in a later slot goes first, so the first empty slot can take the value
		// without leaving a second entry behind.
		Remove(id);
		for (j = h; j < (h + (1 << overflowArea));j++)	//for overflow area, do:
		{										//first, lookup id if it already exists
			if (table[j].Val == null) {			//id doesn't exist
				inUse++;						//Increment number of active slots
				table[j].Id = id;				//write id down
				table[j].AccessCounter = 0;		//reset access counter
				table[j].Val = obj;				//put value into hashtable
				return;							//and out
			}
			else
			{
				if (id == table[j].Id) {		//if it exists
					table[j].AccessCounter = 0;	//reset access counter
					table[j].Val = obj;			//overwrite old value
					return;						//value set so out
				}
			}
		}	  //end of for, key not found in overflow area
									//Now get space: search for slot with minimum access count
		int MinimumAccess = int.MaxValue;
		int BestSlot = -1;
		for (j = h; j < (h + (1 << overflowArea));j++)
		{
			int AccessCount	= table[j].AccessCounter;
			if (AccessCount < MinimumAccess) {			//scan for best fit of entry where to
				MinimumAccess = AccessCount;			//store new link
				BestSlot = j;
			}									//the faster, the better. Find 
								//the slot with the lowest needs and replace it
			table[j].AccessCounter = (AccessCount >> 1);//weighted average
		}
		if (BestSlot == -1) {
			ProjectExceptions.IndexCoreAssertion assertion =
				new ProjectExceptions.IndexCoreAssertion(
				ProjectExceptions.IndexCoreAssertion.Keys.ICAS0008);
			Siemens.Automation.ST4.Commons.Logging.Logger.
				Log(GetType(), assertion);
		}

		// A replacement does not change inUse; the count stays the same.
		table[BestSlot].Id = id;
		table[BestSlot].AccessCounter = 0;              //new slot
		table[BestSlot].Val = obj;                      //write obj
	}
  }
}
