/*
 * Serves object data from the server connection through a client-side cache. Current-version data
 * (version 0) is kept in a slot cache keyed by Id, and data of other versions is kept in a
 * cost-limited cache keyed by id and version. On a miss, one server call returns a set of objects
 * for the requested id, and every object in that set is cached, not only the requested one. Stream
 * bytes and text chars are read from the connection on every call. Invalidate drops ids from the
 * version-0, text and binary caches and then reloads their current data.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using System.Security.Permissions;

using SCHEMA.Commons.Logging;
using SCHEMA.ST4.Core;
using SCHEMA.ST4.Core.Views;
using static SCHEMA.ST4.Core.StObject;
using SCHEMA.ST4.Core.Client;


namespace SCHEMA.ST4.Index.Core.Client {
  public partial class ClientCache : IObjectCache
  {
    // cache for data of objects of the current version
    private CostLimitedObjectCache2 version0ObjectCache;

    // cache for data of objects of a specific version
    private CostLimitedCache objectCache;

    // cache for chars of a text
    private CostLimitedCache textCache;

    // cache for bytes of a binary
    private CostLimitedCache binaryCache;

    private Client client;
    private int fetchExpressionToken;

    bool debugCache;

    public ClientCache(Client client, int fetchExpressionToken) {
      this.client = client;
      // A capacity of 50000 gives a power-of-two bucket count of 8192, the smallest one at least
      // 50000 >> 3 = 6250, with 8 slots per bucket, so 65536 slots in all.
      version0ObjectCache = new CostLimitedObjectCache2(50000);
      objectCache = new CostLimitedCache(50000);
      textCache = new CostLimitedCache(1000);
      binaryCache = new CostLimitedCache(500);
      this.fetchExpressionToken = fetchExpressionToken;
      debugCache = false;
    }

    #region IObjectCache Member

    public Data GetObjectDataById(Id id, long version) {
      Data res;

      if (version == 0) {
        res = (Data)version0ObjectCache.Get(id);
        if (res == null) {
          // If the returned set does not contain the requested id, res stays null and null is
          // returned, and nothing marks the miss, so the next call asks the server again.
          ICollection dataSet = client.ST4Session.Connection.GetObjectDataById(client.ST4Session.SecurityToken, version, id, fetchExpressionToken, EvaluationContext.CurrentContext.AspectSelector);

          if (debugCache) Console.WriteLine("Id {0:Td} retrieved {1} objects", id, dataSet.Count);

          foreach (Object o in dataSet) {
            Data actData = (Data)o;
            if (debugCache) Console.Write("{0:Td} ", actData.Id);
            version0ObjectCache.Add(actData.Id, actData);

            // add requested object
            if (actData.Id == id) res = actData;
          }
          if (debugCache) Console.WriteLine(string.Empty);
        }

        return res;
      } else {
        KeyEntry key = new KeyEntry(id, version);
        res = (Data)objectCache[key];

        if (res == null) {
          ICollection dataSet = client.ST4Session.Connection.GetObjectDataById(client.ST4Session.SecurityToken, version, id, fetchExpressionToken, EvaluationContext.CurrentContext.AspectSelector);

          if (debugCache) Console.WriteLine("Id {0:Td} retrieved {1} objects", id, dataSet.Count);
          // Every entry costs 1, so the limit is a count of entries. Raising it to the set size
          // lets the whole set fit, so Add does not evict entries of the same set while it is
          // being added. The raised limit is kept for later calls.
          if (dataSet.Count > objectCache.CostLimit) objectCache.CostLimit = dataSet.Count;


          foreach (Object o in dataSet) {
            Data actData = (Data)o;
            if (debugCache) Console.Write("{0:Td} ", actData.Id);
            // The key carries the requested version, not a version read from the returned data.
            objectCache.Add(new KeyEntry(actData.Id, version), actData, 1);

            // add requested object
            if (actData.Id == id) res = actData;
          }
          if (debugCache) Console.WriteLine(string.Empty);
        }

        return res;
      }
    }
    #endregion

    #region IObjectCache Member

    public Data GetObjectDataById(Id id, long version, string viewName) {
      throw new NotImplementedException("GetObjectDataById for View is not implemented");
    }

    #endregion

    public ViewObject.Data GetObjectDataById(Id id, long versionNumber, string viewName, params string[] linkedNodesNames) {
      throw new NotImplementedException("GetObjectDataById for View is not implemented");
    }
    #region IObjectCache Member


    public IList<ViewObject.Data> GetObjectDataById(Ids ids, long versionNumber, string viewName, params string[] linkedNodesNames) {
      throw new NotImplementedException("GetObjectDataById for View is not implemented");
    }
    #endregion
    #region IObjectCache Member

    public byte[] GetStreamBytes(Id id, long versionNumber, long position, int count) {
      // Each call goes to the connection; no cached bytes are consulted.
      return client.ST4Session.Connection.GetStreamBytes(client.ST4Session.SecurityToken, 0, id, versionNumber, position, count);
    }

    #endregion

    #region IObjectCache Member

    public char[] GetTextChars(Id id, long versionNumber, long position, int count) {
      return client.ST4Session.Connection.GetTextChars(client.ST4Session.SecurityToken, 0, id, versionNumber, position, count);
    }

    #endregion

    #region IObjectCache Member

    public void Invalidate(Ids ids) {
      KeyEntry key;

      // Records whether InitThread succeeded, so UninitThread runs only for a thread that was
      // initialised. A failed init is logged and the invalidation still goes on.
      bool ind = false;
      try {
        client.ST4Session.InitThread();             // sicher ist sicher..
        ind = true;
      }
      catch (Exception e) {
        Log.Debug(GetType(), "init thread in invalidate", e);
      }

      foreach (Id id in ids) {
        // Only version-0 keys are dropped from the text and binary caches. Entries of other
        // versions in objectCache are left in place.
        key = new KeyEntry(id, 0);

        version0ObjectCache.Remove(id);
        binaryCache.Invalidate(key);
        textCache.Invalidate(key);
      }

      // Runs before the uninit below, so it still uses the initialised thread context when
      // available; the uninit runs even when the reload fails.
      try {
        // All ids are reloaded in one call at version 0, refilling the version-0 cache. An
        // exception from this call propagates to the caller after the finally block has run.
        ICollection dataSet = client.ST4Session.Connection.GetObjectDataById(client.ST4Session.SecurityToken, 0, ids, fetchExpressionToken, EvaluationContext.CurrentContext.AspectSelector);

        foreach (Data actData in dataSet)
          version0ObjectCache.Add(actData.Id, actData);
      }
      finally {
        try {
          if (ind) client.ST4Session.UninitThread();
        }
        catch (Exception e) {
          Log.Debug(GetType(), "uninit thread in invalidate", e);
        }
      }
    }

    #endregion


    #region IObjectCache Member


    public ViewPackage GetViewPackageForId(long transactionToken, Id id, long version, string viewName, params string[] linkedNodesNames) {
      throw new NotImplementedException("GetViewPackageForId method is not implemented");
    }

    public ViewPackage GetViewPackageForId(long transactionToken, Id id, long version, ViewPackage viewPackage, string viewName, params string[] linkedNodesNames) {
      throw new Exception("The method or operation is not implemented.");
    }
    #endregion
  }
}
