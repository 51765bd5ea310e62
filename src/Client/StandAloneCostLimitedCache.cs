using System;
using System.Collections;
using System.Collections.Generic;
using SCHEMA.ST4.Core;
using SCHEMA.ST4.Core.Server;
using Siemens.Automation.ST4.Commons.Logging;
using ProjectExceptions = SCHEMA.ST4.Index.Core.ProjectExceptions;

namespace SCHEMA.ST4.Index.Core.Client
{
  /// <summary>
  /// Stand alone cache class.
  /// </summary>
	[Serializable]
	internal class StandAloneCostLimitedCache : IObjectCollection
	{
    #region Private class enumerator

    /// <summary>
    /// Walks the slot table in index order and yields only occupied slots; it reads the live table,
    /// so changes to the cache during enumeration show up in it.
    /// </summary>
    private class Enumerator: IEnumerator<StObject.Data>
    {
      private int pos = -1;
      private Slot[] table;

      public Enumerator(StandAloneCostLimitedCache clc)
      {
        this.table = clc.table;
      }

      public bool MoveNext()
      {
        while (++pos < table.Length) 
        {
          if (table[pos].Val != null) 
            return true;
        }
        return false;
      }

      public void Reset()
      {
        pos = -1;
      }

      object IEnumerator.Current
      {
        get
        {
          if (pos >= table.Length) 
            Logger.Log(this.GetType(), new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0019));
          return table[pos].Val;
        }
      }

      StObject.Data IEnumerator<StObject.Data>.Current
      {
        get
        {
          if (pos >= table.Length) 
            Logger.Log(this.GetType(), new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0020));
          return table[pos].Val;
        }
      }

      public void Dispose()
      {
      }
    }
    #endregion

    [Serializable]
		private struct Slot 
		{
			public StObject.Data Val;
			public int AccessCounter;
		}

		private int size;
		private static int overflowArea = 3;
		private int inUse;
		private Slot[] table; 
		
    // Public interface
    /// <summary>
    /// Constructs stand alone cache with specified capacity.
    /// </summary>
    /// <param name="capacity">Cache capacity.</param>
		public StandAloneCostLimitedCache(int capacity) 
		{
			if (capacity < 100)
        throw new ArgumentException("must be greater or equal 100","capacity");
			// Bucket count starts at 16 and doubles until it reaches capacity/8, so it is always a
			// power of two; for capacity 1000, 1000>>3 is 125 and the size becomes 128.
			size = 16;
			while (size < (capacity >> overflowArea))
				size <<= 1;
			// Each bucket holds 8 slots (1<<3), so capacity 1000 gives 128*8 = 1024 slots.
			table = new Slot[size << overflowArea];
			inUse = 0;
		}

    /// <summary>
    /// Gets size of the cache. Unused but really allocated.
    /// Used to calculate real need size for buffer on server side.
    /// </summary>
    public int Size
    {
      get
      {
        return table.Length;
      }
    }

    /// <summary>
    /// Gets count of cached objects.
    /// </summary>
    public int Count
    {
      get
      {
        return inUse;
      }
    }

    /// <summary>
    /// Gets object by its id.
    /// </summary>
    /// <param name="id">Id of the object to get.</param>
    /// <returns>Object or null if object with this id is not found.</returns>
    public StObject.Data Get(Id id) 
    {
        // Masking with size-1 works only because size is a power of two; shifting left by 3 gives
        // the first slot of the 8-slot bucket.
        int i = (id.GetHashCode() & size - 1) << overflowArea;
        for (int n = i; n < i + (1 << overflowArea) ; n++) 
        {
          StObject.Data o = table[n].Val;
          // An id is looked for only inside its own bucket, never in neighbouring slots.
          if (o != null && id == table[n].Val.Id) 
          {
            // Each hit raises the slot's access counter, which the eviction step uses to pick a
            // victim.
            table[n].AccessCounter++;
            return o;
          }
        }
        return null;
    }
    
    /// <summary>
    /// Puts object into the cache.
    /// </summary>
    /// <param name="obj">Object to put.</param>
    public void Set(StObject.Data obj) 
    {
      PutImpl(obj);
     }

    /// <summary>
    /// Puts object into the cache.
    /// </summary>
    /// <param name="obj">Object to put.</param>
    public void Add(StObject.Data obj) 
    {
      PutImpl(obj);
     }

    /// <summary>
    /// Gets enumerator over the containing objects.
    /// </summary>
    /// <returns>Enumerator over the containing objects.</returns>
    public IEnumerator GetEnumerator()
    {
      return new Enumerator(this);
    }

    /// <summary>
    /// Clears the cache.
    /// </summary>
    public void Clear() 
    {
      for (int i = 0; i < table.Length; i++) 
        table[i].Val = null;

      inUse = 0 ;
    }

    /// <summary>
    /// Checks if an object with the specified Id is contained in the cache.
    /// </summary>
    /// <param name="id">Id of the object to search for.</param>
    /// <returns>True if an object with passed id is contained in the cache.</returns>
    public bool Contains(Id id) 
    {
      return Get(id) != null;
    }

    /// <summary>
    /// Removes all objects of a given Id from the cache.
    /// </summary>
    /// <param name="id">Id of an object to remove from the cache.</param>
    public void Remove(Id id) 
    {
      int i = (id.GetHashCode() & size-1) << overflowArea;
      for (int n = i; n < i + (1 << overflowArea) ; n++) 
      {
        if (table[n].Val != null && id == table[n].Val.Id) 
        {
          // Only the first matching slot is cleared; PutImpl replaces an entry with the same id,
          // so a bucket never holds two copies of an id.
          table[n].Val = null ;
          inUse-- ;
          break;
        }
      }
    }

		// Put object in cache
		private void PutImpl(StObject.Data obj) 
		{
      // A null object is only logged; the next line still reads obj.Id.
      if (obj == null)
        Logger.Log(this.GetType(), new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0017));
			int i = (obj.Id.GetHashCode() & size - 1) << overflowArea;
			// A copy of the id in a later slot of the bucket goes first, so the first empty slot can
			// take the object without leaving a second copy behind.
			Remove(obj.Id);
			for (int n = i; n < i + (1 << overflowArea); n++) 
			{
				if (table[n].Val == null) 
				{
					inUse++;
					table[n].AccessCounter = 0;
					table[n].Val = obj;
					return; 
				} 
        else 
          if (obj.Id == table[n].Val.Id) 
          {
            table[n].AccessCounter = 0;
            table[n].Val = obj;
            return;
          }
			}
      {
        // With the bucket full, the slot with the lowest access counter is evicted, and the first
        // one wins on a tie.
        int min = Int32.MaxValue;
        int minPos = -1;
        for (int m = i; m < i + (1 << overflowArea); m++) 
        { 
          int cnt = table[m].AccessCounter;
          if (cnt < min) 
          {   
            min = cnt;
            minPos = m;
          }
          // Every counter in the bucket is halved during the scan, so old hits lose weight; a
          // counter of 6 becomes 3.
          table[m].AccessCounter = cnt >> 1;
        } 
        // minPos stays -1 only if all eight counters equal Int32.MaxValue.
        if (minPos == -1)
          Logger.Log(this.GetType(), new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0018));
        table[minPos].AccessCounter = 0;
        table[minPos].Val = obj;
      }
		}

    IEnumerator<StObject.Data> IEnumerable<StObject.Data>.GetEnumerator()
    {
      return new Enumerator(this);
    }
 	}
}
