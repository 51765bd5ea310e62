using SCHEMA.ST4.Index.Server;
using SCHEMA.ST4.Index.Core.Items;
using System;


namespace SCHEMA.ST4.Index.Core {

  /// <summary>
  /// This object is responsible to create the neccessary items depending
  /// on the used database from this environment.
  /// </summary>
  public interface IItemsFactory {
    /// <summary>
    /// Create the INodeItem which will be responsible for the interaction
    /// between nodes and the Database.
    /// </summary>
    /// <param name="information">The database interactive ItemsInterface</param>
    /// <returns>The INodeItem which will interact with the database.</returns>
    INodeItem CreateNodeItem(ItemsInformation information);

    /// <summary>
    /// Create the ILinkClassItem which will be responsible for the interaction
    /// between LinkClassDescriptors and the Database.
    /// </summary>
    /// <param name="information">The database interactive ItemsInterface</param>
    /// <returns>The ILinkClassItem which will interact with the database.</returns>
    ILinkClassItem CreateLinkClassItem(ItemsInformation information);
    
    /// <summary>
    /// Create the IDataItem which will be responsible for the interaction
    /// between DataValue and the Database.
    /// </summary>
    /// <param name="information">The database interactive ItemsInterface</param>
    /// <returns>The IDataItem which will interact with the database.</returns>
    IDataItem[] CreateDataItems(ItemsInformation information);

    /// <summary>
    /// Creates the data item that should handle version control of the underlying data.
    /// </summary>
    /// <param name="information"></param>
    /// <returns></returns>
    IVersionItem CreateVersionItem(ItemsInformation information);

    /// <summary>
    /// Create the query processor that should be able to process
    /// XML based SearchQueries and creates a relevant QueryResult.
    /// </summary>
    /// <param name="processor">The database interactive ItemsInterface</param>
    /// <returns>The SearchQueryProcessor which will interact with the database.</returns>
    IQueryProcessor CreateQueryProcessor(Processor processor);

    /// <summary>
    /// Applies the given command entries through the items this factory creates.
    /// </summary>
    void ProcessCommands(CommandEntries commands);

    /// <summary>
    /// Called with the same information passed to the Create methods; what it sets up is decided by
    /// the implementing factory.
    /// </summary>
    void Prepare(ItemsInformation information);

    /// <summary>
    /// The version of the most uptodate dataset.
    /// </summary>
    long MaxVersion {
      // Read-only here; IVersionItem.MaxVersion also allows setting it.
      get;
    }
  }
}
