using System;
using System.Collections;
using System.Collections.Generic;

using SCHEMA.ST4.Index.Core.ProjectExceptions;
using SCHEMA.ST4.Core;
using SCHEMA.ST4.Core.Server;
using static SCHEMA.ST4.Core.StObject;

namespace SCHEMA.ST4.Index.Core {
	/// <summary>
	/// This class is used to cache object data by their Id. The internal representation is of arrays rather
	/// than objects resp. classes: an open addressed hashtable whose slots are additionally linked in a list
	/// ordered by insertion. If the table is filled above its threshold, slots are thrown out from the end
	/// of that list, whereas slots that have been accessed meanwhile are moved to its start once more.
	/// </summary>
	internal class CostLimitedCache: IObjectCollection, IEnumerable<Data> {
	  /// <summary>
	  /// Open-addressed slot that is also a node of a list linked by index (-1 means none). The
	  /// high bit of hashMix means a probe chain passes through this slot; the low 31 bits hold the
	  /// hash.
	  /// </summary>
	  private struct Slot {
	    public Data Val;
		public int NextSlotIndex;
		public int PreviousSlotIndex;
		public int AccessCounter;
		public int hashMix;			//hashcode & int.MaxValue | CHAIN_MARKER
    }

    static	readonly int			CHAIN_MARKER = int.MinValue;

    /// <summary>
    /// The static constructor replaces this null with a private marker object, so removed chain
    /// slots can be told apart from empty ones.
    /// </summary>
    static	readonly StObject.Data	REMOVED_MARKER = null;  //Slot.Val of a removed slot inside an overflow chain

    private	int						inUse;				//# active slots
    private Slot[]					table;
    private int						threshold;			//evict, when inUse >= threshold
	private	int						firstSlotIndex;
	private	int						lastSlotIndex;
	#region Prime	//start of prime 
								//Prime number table
	private static int[] primeTbl =	{  11,  19,  37,  73, 109, 163, 251,  367,    557,    823,     1237,
									1861, 2777, 4177, 6247, 9371, 14057, 21089, 31627, 47431, 71143, 106721,
								  160073,
								  240101, 360163, 540217, 810343, 1215497, 1823231, 2734867, 4102283,
								 6153409, 9230113, 13845163 };
	#endregion		//end of prime

	static CostLimitedCache()
	{
	  //the marker must be created indirectly
	  Type markerType = typeof(Id).Assembly.GetType("SCHEMA.ST4.Core.Id+DummyStObject+Data", true, true);
	  if (markerType == null) {
		SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion assertion =
			new SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion(
			SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion.Keys.ICAS0009);
		Siemens.Automation.ST4.Commons.Logging.Logger.Log(
			typeof(CostLimitedCache), assertion);
	  }
	  REMOVED_MARKER = (StObject.Data)Activator.CreateInstance(markerType, true);
	}
	
	//Implement methods that work on Ids as parameters
	public CostLimitedCache( int capacity )
	{
	  if (capacity < 100)
		throw new ArgumentException( "must be greater or equal 100", "capacity" );

	  // Can never be true after the check above.
	  if (capacity == 0)
		capacity += 1;

	  int tsize = ToPrime( capacity );
	  table = new Slot[tsize];    //allocate array with tsize slots   
	  inUse = 0;				//inUse = # active slots
	  firstSlotIndex = -1;		//start and end void
	  lastSlotIndex = -1;
	  // Eviction starts at 60% fill so probe chains stay short. Example: capacity 50000 gives
	  // table 71143 and threshold 42685.
	  threshold = (tsize * 6) / 10;
    }

	public int Count {
	  get { return inUse; }
	}

	public IEnumerator GetEnumerator() {
	  return new Enumerator(this.table, firstSlotIndex);
	}

  	public void Set(Data obj) {
	  PutImpl(obj);
	}

	public void Add(Data obj) {
	  PutImpl(obj);
	}

	public void Clear() {
	  for (int i = 0; i < table.Length; i++) {
		table[i].Val = null;
		table[i].hashMix = 0;
		table[i].NextSlotIndex = 0;
		table[i].PreviousSlotIndex = 0;
		table[i].AccessCounter = 0;
	  }
	  firstSlotIndex = -1;
	  lastSlotIndex = -1;
	  inUse = 0;
	}

	public bool Contains(Id id) {
	  return Find(id) >= 0;
	}

	public void Remove(Id id) {
	  int i = Find(id);
	  if (i >= 0)
		RemoveSlot(i);
	}


	public Data Get(Id id) 
	{
	  //get table size
	  uint tl = (uint)table.Length;
	  //calc legal 31bit hashcode: Use masking
	  int h = id.GetHashCode() & int.MaxValue;
	  //Hashindex  h
	  uint h1 = (uint)h;	//calc bsearch jump width
	  // The step depends on the hash and lies in 1..tl-1; with a prime table length, every step
	  // reaches every slot.
	  uint d = (h1 >> 5) + 1;
	  // Adding 1 after the modulo keeps the step from being 0.
	  d = d % (tl - 1) + 1;
	  //b search
	  for (int i = 0; i < tl; i++) {
	    int j = (int)(h1 % tl);
	    StObject.Data k = table[j].Val;
	    if (k == null)		//slot not found
	      return null;
	    int sh = table[j].hashMix;
	    // The cheap 31-bit hash comparison runs before the id comparison.
	    if ((sh & int.MaxValue) == h) {	//if match, retrieve slot with found index
	      if (id == k.Id) {
			table[j].AccessCounter++;
		    return table[j].Val;
		  }
	    }

	    // A slot without the chain bit ends the probe sequence, since no later insert probed past
	    // it.
	    if ((sh & CHAIN_MARKER) == 0)		//if NO chain continues, quit.
	      return null;
	    h1 = h1 + d ;
	  }
	  return null;
	}

  	private StObject.Data GetImpl(Id id) {
	  int i = Find(id);
	  return i >= 0 ? table[i].Val : null;
	}

	private int Find(Id id)	//returns slot index or -1
	{
	  //get table size
	  uint tl = (uint)table.Length;
	  //calc legal 31bit hashcode: Use masking
	  int h = id.GetHashCode() & int.MaxValue;
	  //Hashindex  h
	  uint h1 = (uint)h;	//calc bsearch jump width
	  uint d = (h1 >> 5) + 1;  //d: Bereichsbreite, in der gesucht wird
	  d = d % (tl - 1) + 1;
	  //b search
	  for (int i = 0; i < tl; i++) {
	    int j = (int)(h1 % tl);
	    StObject.Data k = table[j].Val;
	    if (k == null)		//slot not found
	      return -1;
	    int sh = table[j].hashMix;
	    if ((sh & int.MaxValue) == h) {
	      if (id == k.Id) {
		    return j;			//if match, return slot with found index
	      }
	    }
	    if ((sh & CHAIN_MARKER) == 0)	//if no overflow chain continues, quit.
	      return -1;
	    h1 = h1 + d ;
	  }
	  return -1;
	}

	private void RemoveSlot(int i) { 
	  SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion assertion;
	  if (i < 0) {
			assertion = new SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion(
				SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion.Keys.ICAS0010);
			Siemens.Automation.ST4.Commons.Logging.Logger.Log(
				GetType(), assertion);
	  }

	  int sh = table[i].hashMix & CHAIN_MARKER;
	  table[i].hashMix = sh;
	  // Chain slots get the marker so probes still go past them; other slots become null, which
	  // ends probes.
	  table[i].Val = (sh != 0 ? REMOVED_MARKER : null);  //if in overflow section, only mark it as deleted, else delete it
	  
	  int next = table[i].NextSlotIndex;
	  int prev = table[i].PreviousSlotIndex;
	  if (next != -1)
		table[next].PreviousSlotIndex = prev;
	  else
		lastSlotIndex = prev;
	  if (prev != -1)
		table[prev].NextSlotIndex = next;
	  else
		firstSlotIndex = next;

	  // Resetting the links keeps stale indexes out of later list operations.
	  table[i].NextSlotIndex = -1;
	  table[i].PreviousSlotIndex = -1;
	  table[i].AccessCounter = 0;
	  inUse--;
	}

	/// <summary>
	/// Unlinks the slot and puts it back at the head, resetting its access count so it gets one
	/// more pass through the list.
	/// </summary>
	private void MoveSlotToStart(int i){
//moves the given slot to the beginning of the list
	SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion assertion;
	  if (i < 0)
	  {
		assertion = new SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion(
			SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion.Keys.ICAS0011);
		Siemens.Automation.ST4.Commons.Logging.Logger.Log(
			GetType(), assertion);
	  }

	  int next = table[i].NextSlotIndex;
	  int		prev = table[i].PreviousSlotIndex;
	  if (next != -1)		//**->
		table[next].PreviousSlotIndex = prev;//the predecessor of this->next
	  else				//of its successor becomes the predecessor of this: Jump over this
		lastSlotIndex = prev;
	  if (prev != -1)		//<-
		table[prev].NextSlotIndex = next;
	  else
		firstSlotIndex = next;
	  AddStartSlot(i);	//<-
	  table[i].AccessCounter = 0;
	}

	private void AddStartSlot(int i)
	{
	  SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion assertion;
	  if (i < 0) {
		assertion =  new SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion(
			SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion.Keys.ICAS0012);
			Siemens.Automation.ST4.Commons.Logging.Logger.Log(
			GetType(), assertion);
			// Throws here, unlike the other checks, so a negative index never gets written into
			// the list.
			throw assertion;
	  }
	  table[i].NextSlotIndex = firstSlotIndex;
	  table[i].PreviousSlotIndex = -1;
	  if (firstSlotIndex == -1) {
		if (lastSlotIndex != -1)
		{
			assertion = new SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion(
				SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion.Keys.ICAS0013);
				Siemens.Automation.ST4.Commons.Logging.Logger.Log(
				GetType(), assertion);
				throw assertion;
		}
	    lastSlotIndex = i;
	  }
	  else
	    table[firstSlotIndex].PreviousSlotIndex = i;
	  firstSlotIndex = i;
	}


	private void PutImpl(StObject.Data val) {
	  if (val == null)
		throw new ArgumentNullException("val");
	  uint tablen = (uint)table.Length;
	  // Frees one slot before each insert once the threshold is reached. Up to 30 slots with hits
	  // move from the tail to the head; the first slot without hits is evicted, or the current
	  // tail if the list ran out.
	  if (inUse >= threshold) {		//if inUse >= 60%
		//Try to free one or more slots. Accessed slots get moved to the start of the list.
	    int ix = lastSlotIndex;
		for (int j=0; j < 30; j++)
		{
		  if (ix == -1)
			break;
		  if (table[ix].AccessCounter == 0)
			break;
		  int nextSlot = table[ix].PreviousSlotIndex;
		  MoveSlotToStart(ix);
		  ix = nextSlot;
		}
		if (ix == -1) {
		  /* no slot without access found,
		   * just replace the last slot.
		   */
		  ix = lastSlotIndex;
		}
		RemoveSlot(ix);			//Throw the last out. So no endless expansion
	  }
									//+++++ prepare write ++++ start
	  Id id = val.Id;
	  int h = id.GetHashCode() & int.MaxValue;
	  uint h1 = (uint)h;

	  uint d = (h1 >> 5) + 1;		//calc bsearch jump width
	  d = d % (tablen - 1) + 1;
									//+++++ prepare write ++++ end

	  StObject.Data k;				//+++++ identify spot ++++ start
	  int shm;

	  int chainlen = 0;
	  int freeslot = -1;			//if next slot is free
	  for (int i=0; i < tablen; i++) {
	    int j = (int)(h1 % tablen);
	    k = table[j].Val;
	    shm = table[j].hashMix;
		// Keeps the first removed chain slot it finds for reuse, but keeps probing in case the id
		// already exists further on.
		if (freeslot == -1)		//if no free slot has yet been found
		  if ((object)k == (object)REMOVED_MARKER)//can't be done with table[j] (prob. slow)
		    if ((shm & CHAIN_MARKER) != 0)//if it's still known to be in an overflow area
			  freeslot = j;		//write slot down
	    // A slot that is empty, or removed and not part of a chain, ends the probe.
	    if ((k == null) || ((object)k == (object)REMOVED_MARKER && (shm & CHAIN_MARKER) == 0)) {
		  if (freeslot == -1)	//if no free slot can be found during the hashrun
			freeslot = j;		//free slot is found
	  	  break;				//otherwise, break the loop, free slot is found
	    }
	    if ( (shm & int.MaxValue) == h) {
		  if (id == k.Id) {		//if match
		    // An existing entry for the same id is removed and its slot reused, so ids stay
		    // unique.
		    RemoveSlot(j);
		    freeslot = j;
		    break;				//done
		  }
	    }
	    if (freeslot == -1)			//mark as overflow area
	      table[j].hashMix = shm | CHAIN_MARKER;
	    h1 = h1 + d;
		chainlen++;
	  }	//out
	  //put chain length metrics
	  if (maxChainLength < chainlen) {
	    maxChainLength = chainlen;
	  }

	  //+++++ place spot for new hash entry ++++ end
	  SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion a;
	  if (freeslot == -1)
	  {
		a = new SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion(
			SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion.Keys.ICAS0014);
			Siemens.Automation.ST4.Commons.Logging.Logger.Log(
			GetType(), a);
	  }

	  if ((table[freeslot].hashMix & int.MaxValue) != 0) {
		//freeslot is not free
		a = new SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion(
			SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion.Keys.ICAS0015);

			Siemens.Automation.ST4.Commons.Logging.Logger.Log(
			GetType(), a);
	  }

	  table[freeslot].Val = val;			//new key place found. Write object down
	  // OR keeps the chain bit already on the slot.
	  table[freeslot].hashMix |= h;			//writes Index into the 31 low bits
											//keeps reserved high bit chain_marker
	  AddStartSlot(freeslot);
	  inUse++;
	}


	private static bool TestPrime(int x) {
	    if ((x & 1) != 0) {
	      // Only CalcPrime uses this.
	      for (int n = 3; n <= (int)Math.Sqrt(x); n += 2) {
			if (x % n == 0) return false;
	      }
	      return true;
	    }
		else
			return (x == 2);
	}

	private static int CalcPrime(int x) {
	    // Starts at the odd number just below an even x, or two below an odd x.
	    for (int n = (x & ~1) - 1; n < int.MaxValue; n += 2) {
	      if (TestPrime(n)) return n;
	    }
	    return x; 
	}

//converts the given value to a prime number according to the primetbl[]
	private static int ToPrime(int x) {
	    for (int i = 0; i < primeTbl.Length; i ++) {
	      if (x <= primeTbl[i]) return primeTbl[i];
	    }
	    return CalcPrime(x);
	}



#region IEnumerable<Data> 

IEnumerator<Data> IEnumerable<Data>.GetEnumerator()
{
    return new Enumerator(this.table, firstSlotIndex);
}		

/// <summary>
/// Walks the slot list from newest to oldest over the live array. Changes made during enumeration
/// show up in the walk.
/// </summary>
private sealed class Enumerator: IEnumerator<Data>, IDisposable
{
	Slot[] host;
	int firstSlotIndex;
	int pos;
	Data currentValue;

	public Enumerator(Slot[] host, int firstSlotIndex)
	{
		this.host = host;
		this.firstSlotIndex = firstSlotIndex;
		this.Reset();
	}

	public void Reset()
	{
		this.pos = this.firstSlotIndex;
		this.currentValue = null;
	}

	public bool MoveNext()
	{
		if (pos != -1) {
					// An empty or removed slot in the list is only logged and is still returned as
					// the current value.
					this.currentValue = host[pos].Val;
					if ((this.currentValue == null) || ((object)this.currentValue == (object)REMOVED_MARKER))
					{
						SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion assertion =
							new SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion(
							SCHEMA.ST4.Index.Core.ProjectExceptions.IndexCoreAssertion.Keys.ICAS0017);
							Siemens.Automation.ST4.Commons.Logging.Logger.Log(
							GetType(), assertion);
					}
					this.pos = host[pos].NextSlotIndex;
					return true;
		}
		
		this.currentValue = null;
		return false;
	}

	public object Current
	{
		get { return this.currentValue; }
	}

	Data IEnumerator<Data>.Current
	{
		get { return this.currentValue; }
	}

	public void Dispose()
	{
	}
}
#endregion IEnumerable<Data>

    int maxChainLength=0;				//hashtable overflow
  }
}
