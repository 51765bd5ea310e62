namespace SCHEMA.ST4.Index.Core.Items {
  /// <summary>
  /// Keeps the link classes with their four-character codes in the table linkclass.
  /// </summary>
  internal class LinkClassItem : SqliteItem, ILinkClassItem {
    public LinkClassItem(ItemsFactory factory) : base(factory, "LinkClass") {
      table("linkclass", "id INTEGER PRIMARY KEY, code TEXT NOT NULL, name TEXT NOT NULL");
    }

    /// <summary>
    /// Adds every stored link class to the descriptors and returns their number.
    /// </summary>
    public int Load(LinkClassDescriptors descriptors) {
      int count = 0;
      read("SELECT id, code, name FROM linkclass", r => {
        descriptors.Add(r.GetInt64(0), r.GetString(1), r.GetString(2));
        count++;
      });
      return count;
    }

    /// <summary>
    /// Stores the link class with its code (description) and name.
    /// </summary>
    public void StoreLinkClass(long id, string description, string name) {
      execute("INSERT OR REPLACE INTO linkclass (id, code, name) VALUES (@p0, @p1, @p2)", id, description, name);
    }

    /// <summary>
    /// Fills the descriptors with the link classes stored in the database.
    /// </summary>
    public void FillLinkDescriptorsFromASDatabase(LinkClassDescriptors descriptors) {
      Load(descriptors);
    }

    /// <summary>
    /// Deletes the link class.
    /// </summary>
    public void DeleteLinkClass(long id) {
      execute("DELETE FROM linkclass WHERE id = @p0", id);
    }
  }
}
