namespace SCHEMA.ST4.Index.Core.Items {
  using System;

  /// <summary>
  /// Records versions in the table version and keeps the last indexed version in the single row of
  /// the table indexedversion.
  /// </summary>
  internal class VersionItem : SqliteItem, IVersionItem {
    public VersionItem(ItemsFactory factory) : base(factory, "Version") {
      table("version", "id INTEGER PRIMARY KEY, time DATETIME, initiator TEXT");
      table("indexedversion", "id INTEGER PRIMARY KEY CHECK (id = 1), version INTEGER NOT NULL");
    }

    /// <summary>
    /// Records the version; a version already recorded is kept as it is.
    /// </summary>
    public void Add(long id, DateTime time, string initiator) {
      execute("INSERT OR IGNORE INTO version (id, time, initiator) VALUES (@p0, @p1, @p2)", id, time, initiator);
    }

    /// <summary>
    /// True if the version is recorded.
    /// </summary>
    public bool Exists(long id) {
      return exists("SELECT 1 FROM version WHERE id = @p0", id);
    }

    /// <summary>
    /// The last indexed version, 0 before the first one is set.
    /// </summary>
    public long MaxVersion {
      get {
        object version = scalar("SELECT version FROM indexedversion WHERE id = 1");
        return version == null ? 0 : Convert.ToInt64(version);
      }
      set { execute("INSERT OR REPLACE INTO indexedversion (id, version) VALUES (1, @p0)", value); }
    }

    /// <summary>
    /// The newest recorded version, 0 when none is.
    /// </summary>
    internal long NewestRecorded {
      get {
        object version = scalar("SELECT MAX(id) FROM version");
        return version == null ? 0 : Convert.ToInt64(version);
      }
    }
  }
}
