namespace SCHEMA.ST4.Index.Core.Custom {
  using SCHEMA.ST4.Core;
  using System.Data;
  using SCHEMA.ST4.Core.Client;
  using SCHEMA.ST4.Index.Core.Client;

  /// <summary>
  /// If you want to add some custom indexing to the ST Descriptions,
  /// add a method (with any access modifier) which implements this
  /// signature:
  /// 
  /// void IdChanged(SCHEMA.ST4.Core.Id changedId);
  /// 
  /// If the item that is added has a method signature like the above
  /// the processor will invoke the method when indexing the node or
  /// when seeing that a node is removed or updated.
  /// 
  /// I.e. add the following code fragment to the class that is used
  /// as custom dll for the Index Service.
  /// 
  /// <code language="c#">
  /// void IdChanged(SCHEMA.ST4.Core.Id changedId);
  /// </code>
  /// </summary>
  public interface ICustomIndexing {
    /// <summary>
    /// Called once before a series of IdChanged calls, with the session and processor to use during
    /// that series.
    /// </summary>
    void StartDifference(Session session, Processor processor);
    /// <summary>
    /// Called for each node id that was indexed, updated or removed between StartDifference and
    /// EndDifference.
    /// </summary>
    void IdChanged(Id changedId);
    /// <summary>
    /// Closes the series opened by StartDifference.
    /// </summary>
    void EndDifference();
  }

  /// <summary>
  /// Specify the methods that are called when doing custom searching.
  /// 
  /// 1) The plugin is loaded from the specified assembly.
  /// 2) The plugin is initialized with the specified class that implements the signature below.
  /// 3) In the indexconfig it is possible to specify what methods that are
  ///    exposed for the client by specifying the name keyword name that in 
  ///    turn will be used by the client to call the specified method parameters on.
  /// 4) If a client calls the specific index method the complete Search call including the
  ///    StartPage and PageSize parameters is delegated to the specified method on the specified
  ///    plugin in the configuration.
  /// 
  /// </summary>
  public interface ICustomSearching {

    /// <summary>
    /// Gets the description of the loaded plugin.
    /// </summary>
    string Description { get;}

    /// <summary>
    /// Method that is invoked upon a search request.
    /// </summary>
    /// <param name="client"></param>
    /// <param name="start"></param>
    /// <param name="count"></param>
    /// <param name="ispartial"></param>
    /// <param name="parameters"></param>
    /// <returns></returns>
    DataSet Execute(Client client, int start, int count, out bool ispartial, params object[] parameters);
  }
}
