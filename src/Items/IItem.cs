namespace SCHEMA.ST4.Index.Core.Items {
  using Server;
  using System;
  using System.Collections;
  using System.IO;

  /// <summary>
  /// All Database interactions are done by this fundamental object.
  /// </summary>
  public interface IItem {
    /// <summary>
    /// Drop the tables from the specific database.
    /// </summary>
    /// <param name="writer"></param>
    /// <param name="parameter"></param>
    void Drop(TextWriter writer, object parameter);
    /// <summary>
    /// Drop the index from the specific database.
    /// </summary>
    /// <param name="writer"></param>
    /// <param name="parameter"></param>
    void DropIndex(TextWriter writer, object parameter);
    /// <summary>
    /// Create tables in the specific database.
    /// </summary>
    /// <param name="writer"></param>
    /// <param name="parameter"></param>
    void Create(TextWriter writer, object parameter);
    /// <summary>
    /// Create the indexes in the specific database.
    /// </summary>
    /// <param name="writer"></param>
    /// <param name="parameter"></param>
    void CreateIndex(TextWriter writer, object parameter);
    
    /// <summary>
    /// A name of the Item.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Rebuild the complete index.
    /// </summary>
    /// <param name="writer"></param>
    /// <param name="parameter"></param>
    void RebuildIndex( TextWriter writer, object parameter );

    /// <summary>
    /// Try to do a incremental rebuild.
    /// If no commands are available an exception will be thrown.
    /// </summary>
    void RebuildIncrementel(TextWriter writer, object parameter);

    /// <summary>
    /// Insert the generated commands into the database
    /// </summary>
    /// <param name="insertStatments"></param>
    void InsertIntoDb(ArrayList insertStatments);

    /// <summary>
    /// if the writer is not null a textfile was used to collect all insert statments
    /// </summary>
    /// <returns></returns>
    ArrayList GetInsertStatments();
  }
}
