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
  /// StandAlone cache class. 
  /// Needed for CLIENT processing of GetObject() queries
  /// </summary>
	internal class StandAloneGetObjectCache : IObjectCollection
	{
    // Global cache all objects until 1000 GetObject queries happen
		private StandAloneCostLimitedCache globalCache = null ;

    // GC counter is needed
    private int n = 0 ;


    // Local cash for searching objects in. Contain all objects from the start gotten by 1 GetObject query
    private StObject.Data[] tempCache = new StObject.Data[2000]; // MaxSize

    // Entries in local cash
    private int  count = 0;

    /// <summary>
    /// Maximal size of buffer for sync and async
    /// </summary>
    public readonly int MaxSize = 2000;

    // Constructors

    /// <summary>
    /// StandAloneGetObject cache constructor 
    /// </summary>
    /// <param name="scl">Global cache of type StahdAloneCostLimiteCache</param>
    public StandAloneGetObjectCache(StandAloneCostLimitedCache scl)
    {
      // Check for error
      if (scl == null)
      {
        ProjectExceptions.IndexCoreAssertion ie = 
          new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0021);
        Logger.Log(this.GetType(), ie);
        throw ie;
      }
      globalCache = scl;
	  }
	  
    // Public interface

    /// <summary>
    /// Public interface Count - size of local cache. Don't return count of entries in the cache
    /// </summary>
    public int Count
    {
      get
      {
        return tempCache.Length;
      }
    }

    /// <summary>
    /// Gets object by its id
    /// Returns entry from localcache after first search or from globalcache 
    /// </summary>
    /// <param name="id">Id of the object to get.</param>
    /// <returns>
    /// Object or null if object with this id is not found
    /// </returns>
    public StObject.Data Get(Id id) 
    {
      StObject.Data o = null;

        // First lets try in tempcache if there is 0 entries - skip 
        if (count > 0)
        {
          // Only the first count entries are searched; entries past count are left over from
          // earlier rounds and are skipped.
          for (int i=0; i<count; i++)
           if (tempCache[i].Id == id) 
             return tempCache[i];
        }
        // o is still null at this point, so a miss in the local cache always falls through to the
        // global cache.
        if (o==null) o = globalCache.Get(id);

        // Ok returns object fron global cahe or null
        return o;
    }
    
    /// <summary>
    /// Puts object into the temp and global cache
    /// </summary>
    /// <param name="obj">Object to put</param>
    public void Set(StObject.Data obj) 
    {
      //Add to temp
      tempCache[count++] = obj;
      // To global too
      globalCache.Set(obj) ;
    }

    /// <summary>
    /// Adds object into the temp and global cache
    /// </summary>
    /// <param name="obj">Object to put</param>
    public void Add(StObject.Data obj) 
    {
      //Add to temp
      tempCache[count++] = obj;      
      // To global too
      globalCache.Add(obj) ;
    }

    /// <summary>
    /// Gets enumerator over the containing objects.
    /// </summary>
    /// <returns>
    /// Enumerator over the containing objects.
    /// </returns>
    public IEnumerator GetEnumerator()
    {
      return ((IEnumerable<StObject.Data>)this).GetEnumerator();
    }

    /// <summary>
    /// Timely cleans the localcache and call GarbageCollector every n operations
    /// </summary>
    public void CheckSize()
    {
      // Empty localcache
      count = 0;

      // Kick Garbage Collector any 1000 calls 
      if ( n++ == 1000 ) 
      {
        GC.Collect(GC.MaxGeneration);
        n = 0;
        Console.WriteLine("GC");
      }
    }

    IEnumerator<StObject.Data> IEnumerable<StObject.Data>.GetEnumerator()
    {
      for (int i = 0; i < count; i++)
      {
        yield return tempCache[i];
      }
    }
 	}
}
