namespace SCHEMA.ST4.Index.Core.Items {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Data;
  using System.IO;

  /// <summary>
  /// Common part of the SQLite items: the tables and indexes an item owns, and the statements it
  /// runs through the connection of its factory. With a writer, the table and index statements
  /// go to the writer instead of the database.
  /// </summary>
  internal abstract class SqliteItem : IItem {
    protected readonly ItemsFactory factory;
    private readonly string name;
    private readonly List<string[]> tables = new List<string[]>();
    private readonly List<string[]> indexes = new List<string[]>();

    protected SqliteItem(ItemsFactory factory, string name) {
      this.factory = factory;
      this.name = name;
    }

    /// <summary>
    /// The name of the item.
    /// </summary>
    public string Name {
      get { return name; }
    }

    /// <summary>
    /// Declares a table the item owns.
    /// </summary>
    protected void table(string tableName, string columns) {
      tables.Add(new string[] { tableName, columns });
    }

    /// <summary>
    /// Declares an index the item owns.
    /// </summary>
    protected void index(string indexName, string tableName, string columns) {
      indexes.Add(new string[] { indexName, tableName, columns });
    }

    /// <summary>
    /// Creates the tables that do not exist yet.
    /// </summary>
    public void Create(TextWriter writer, object parameter) {
      foreach (string[] t in tables)
        factory.Write(writer, "CREATE TABLE IF NOT EXISTS " + t[0] + " (" + t[1] + ")");
    }

    /// <summary>
    /// Creates the indexes that do not exist yet.
    /// </summary>
    public void CreateIndex(TextWriter writer, object parameter) {
      foreach (string[] i in indexes)
        factory.Write(writer, "CREATE INDEX IF NOT EXISTS " + i[0] + " ON " + i[1] + " (" + i[2] + ")");
    }

    /// <summary>
    /// Drops the indexes.
    /// </summary>
    public void DropIndex(TextWriter writer, object parameter) {
      foreach (string[] i in indexes)
        factory.Write(writer, "DROP INDEX IF EXISTS " + i[0]);
    }

    /// <summary>
    /// Drops the tables.
    /// </summary>
    public void Drop(TextWriter writer, object parameter) {
      foreach (string[] t in tables)
        factory.Write(writer, "DROP TABLE IF EXISTS " + t[0]);
    }

    /// <summary>
    /// Rebuilds the indexes of the item's tables.
    /// </summary>
    public void RebuildIndex(TextWriter writer, object parameter) {
      foreach (string[] t in tables)
        factory.Write(writer, "REINDEX " + t[0]);
    }

    /// <summary>
    /// Lets SQLite refresh the statistics that changed since the last run.
    /// </summary>
    public void RebuildIncrementel(TextWriter writer, object parameter) {
      factory.Write(writer, "PRAGMA optimize");
    }

    /// <summary>
    /// Gathers statistics on the item's tables.
    /// </summary>
    protected void analyze() {
      foreach (string[] t in tables)
        factory.Write(null, "ANALYZE " + t[0]);
    }

    /// <summary>
    /// Writes the statements to Client.Writer when it is set, otherwise runs them. Statements of
    /// every item may be passed.
    /// </summary>
    public void InsertIntoDb(ArrayList insertStatments) {
      factory.InsertIntoDb(insertStatments);
    }

    /// <summary>
    /// The statements collected while Client.Writer is set, of all items (they share one list);
    /// they are handed out once. Without Client.Writer statements run at once and the list is empty.
    /// </summary>
    public ArrayList GetInsertStatments() {
      return factory.TakeCollected();
    }

    protected int execute(string sql, params object[] values) {
      return factory.Execute(sql, values);
    }

    protected object scalar(string sql, params object[] values) {
      return factory.Scalar(sql, values);
    }

    protected bool exists(string sql, params object[] values) {
      return factory.Scalar(sql, values) != null;
    }

    protected void read(string sql, Action<IDataRecord> row, params object[] values) {
      factory.Read(sql, row, values);
    }
  }
}
