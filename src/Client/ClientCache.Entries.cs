/*
 * Defines the private key and entry types of ClientCache: a key that pairs an object id with a
 * version, and entries that hold cached data with the local time they were made, so that their age
 * can be read later.
 */
using System;

using SCHEMA.ST4.Core;
using SCHEMA.ST4.Core.Client;
using static SCHEMA.ST4.Core.StObject;

namespace SCHEMA.ST4.Index.Core.Client {
  public partial class ClientCache : IObjectCache
  {
    private class KeyEntry {
      private Id id;
      private long version;

      public KeyEntry(Id id, long version) {
        this.id = id;
        this.version = version;
      }

      /// <summary>
      /// XOR of both hashes gives equal keys (same id and same version) equal hash codes, as Equals
      /// needs for lookups.
      /// </summary>
      public override int GetHashCode() {
        return id.GetHashCode() ^ version.GetHashCode();
      }

      public override bool Equals(object o) {
        if (Object.ReferenceEquals(this, o)) return true;
        KeyEntry other = (o as KeyEntry);
        if (other == null) return false;
        return other.id == id && other.version == version;
      }
    }

    private class ObjectCacheEntry {
      private DateTime cachingTime;
      private object data;

      public ObjectCacheEntry(object data) {
        cachingTime = DateTime.Now;
        this.data = data;
      }

      public TimeSpan CachingTime
      {
        // Age of the entry, worked out again on each read from the clock against the stamp set in
        // the constructor.
        get { return DateTime.Now - cachingTime; }
      }

      public object Data
      {
        get { return data; }
      }
    }

    private class StreamCacheEntry {
      private DateTime cachingTime;
      private long version;
      private int length;
      private object data;

      /// <summary>
      /// Unlike ObjectCacheEntry, it keeps the version and length of the cached stream next to its
      /// data.
      /// </summary>
      public StreamCacheEntry(long version, int length, object data) {
        cachingTime = DateTime.Now;

        this.version = version;
        this.length = length;
        this.data = data;
      }

      public TimeSpan CachingTime
      {
        get { return DateTime.Now - cachingTime; }
      }

      public long Version
      {
        get { return version; }
      }

      public int Length
      {
        get { return length; }
      }

      public object Data
      {
        get { return data; }
      }
    }
  }
}
