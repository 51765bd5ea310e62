using System;

namespace SCHEMA.ST4.Index.Core {
  /// <summary>
  /// Callback receiving an id and two string values for it; what the strings hold is up to the
  /// caller.
  /// </summary>
  public delegate void StoreElement(long id, string param1, string param2);
  internal delegate SCHEMA.ST4.Core.Client.Session CreateNewSession();
  public delegate void ChangeThreadState();
  public delegate void ExceptionDelegate(Exception ex);

  /// <summary>
  /// Every supported datatype by index service. 
  /// </summary>
  [Serializable()]
  public enum DataTypes : int {
    /// <summary>
    /// Members carry implicit values 0 to 7 in order; the type is serializable, so new members go
    /// at the end to keep existing values stable.
    /// </summary>
    String,
    Text,
    Binary,
    Int32,
    Double,
    DateTime,
    Decimal,
    Xml,
  };

  /// <summary>
  /// Supplies the SQL command texts and stored-procedure parameter lists for one database.
  /// </summary>
  public interface ICommands {
    /// <summary>
    /// Command and Parameterlist to execute a function which is availible within Microsoft SQL-Server 2000
    /// </summary>
    string ExecuteProcedure { get; }
    /// <summary>
    /// Command to drop all for index created tables and dbobjects.
    /// </summary>
    string DropTables { get; }
    /// <summary>
    /// this arraylist contains a parameterlist according to the storedprocedures for the Microsoft SQL-Server
    /// </summary>
    System.Collections.ArrayList StoredProcedures { get; }

    /// <summary>
    /// The set of class ids these commands apply to; settable so it can be assigned after
    /// construction.
    /// </summary>
    SCHEMA.ST4.Core.Ids Classes { get; set; }
  }

  /// <summary>
  /// One converter per value kind; BelongToThisConvertor decides whether this converter handles a
  /// given primitive, id or data value before Convert is called.
  /// </summary>
  public interface ITypeConvert {
    /// <summary>
    /// This function convert the primitive according to the convertor.
    /// </summary>
    /// <param name="primitive"></param>
    /// <returns></returns>
    object Convert(SCHEMA.ST4.Core.ValuePrimitive primitive);
    /// <summary>
    /// Check if a specific valueprimitive will be converted with this special convertor object.
    /// </summary>
    /// <param name="primitive">Primitive to convert</param>
    /// <returns></returns>
    bool BelongToThisConvertor(SCHEMA.ST4.Core.ValuePrimitive primitive);
    /// <summary>
    /// Check if a specific id will be converted with this special convertor object.
    /// </summary>
    /// <param name="id">Id to check</param>
    /// <returns></returns>
    bool BelongToThisConvertor(SCHEMA.ST4.Core.Id id);
    /// <summary>
    /// Check if a specific DataValue will be converted with this special convertor object.
    /// </summary>
    /// <param name="dataValue">DataValue to check</param>
    /// <returns></returns>
    bool BelongToThisConvertor(SCHEMA.ST4.Core.DataValue dataValue);
    /// <summary>
    /// This is the id of the used datatype in the databasetable.
    /// </summary>
    int DBType { get; }
    /// <summary>
    /// This is the maximum size of the used datatype in the databasetable.
    /// </summary>
    int DBSize { get; }
  }

  /// <summary>
  /// Delegate for notification about the progress of created nodes.
  /// </summary>
  /// <param name="countOfCreatedNodes">Number of nodes created so far.</param>
  /// <param name="countOfAllNodes">Number of all nodes.</param>
  public delegate void NodeAdded(long countOfCreatedNodes, long countOfAllNodes);

  /// <summary>
  /// Delegate for event notification when the NodeDescriptors-list is incremental
  /// and has removed one node descriptor.
  /// </summary>
  /// <param name="nodeId">The node id removed from the list.</param>
  public delegate void NodeDescriptionDeleted(long nodeId);

  /// <summary>
  /// Delegate for processing an id taken from a thread queue.
  /// </summary>
  /// <param name="id">The id to process.</param>
  /// <param name="queueSize">The size of the queue.</param>
  public delegate void ProcessThreadQueueObject(SCHEMA.ST4.Core.Id id, int queueSize);

  /// <summary>
  /// A dictionary object witch stores all MatrixNodedescriptions identified by the nodeid.
  /// </summary>
  public interface INodeDescriptors : System.Collections.ICollection {
    /// <summary>
    /// Gets or sets the delegate that takes care of invoking subscribers when
    /// NodeDescriptions-list got updated.
    /// </summary>
    NodeDescriptionDeleted DescriptorDeleted { get; set; }
    /// <summary>
    /// Method to Add an NodeDescriptor to the dictionary object
    /// </summary>
    /// <param name="id">Nodeid</param>
    /// <param name="descriptor">NodeDescriptor</param>
    /// <returns>
    /// void
    /// </returns>
    void Add(SCHEMA.ST4.Core.Id id, NodeDescriptor descriptor);

    /// <summary>
    /// Method to Add an NodeDescriptor to the dictionary object
    /// </summary>
    /// <param name="nodeId"></param>
    /// <param name="databaseDescription"></param>
    /// <param name="linkClassdescription"></param>
    /// <param name="childCount"></param>
    /// <returns>Returns the new NodeDescriptor</returns>
    NodeDescriptor Add(SCHEMA.ST4.Core.Id nodeId, string dataBaseDescription, string linkClassdescription, int childCount);

    /// <summary>
    /// Method returns a temporary root id. The nextroot is determined 
    /// by searching the NodeDescriptors. 
    /// </summary>
    int NextRoot { get; }

    /// <summary>
    /// Method to Remove an NodeDescriptor from the dictionary object
    /// </summary>
    /// <param name="node">Node</param>
    /// <returns>
    /// False if the node wasn't in the list or the remove got canceled by the DescriptorDeleted event. True if the
    /// descriptor is not in the list anymore.
    /// </returns>
    bool Remove(SCHEMA.ST4.Core.Node node);

    /// <summary>
    /// Method to Remove the node descriptor for the node with a specific id from the dictionary object
    /// </summary>
    /// <param name="node"></param>
    /// <returns></returns>
    bool Remove(SCHEMA.ST4.Core.StObject.Data node);

    /// <summary>
    /// Remove the node descriptor for the node with a specific id from the dictionary object
    /// </summary>
    /// <param name="nodeId"></param>
    void Remove(SCHEMA.ST4.Core.Id nodeId);

    /// <summary>
    /// Method to find out if a node is in the dictionary object
    /// </summary>
    /// <param name="id">the nodeid to search</param>
    /// <returns>
    /// True if the id was found
    /// </returns>
    bool Contains(SCHEMA.ST4.Core.Id id);

    /// <summary>
    /// Method to get a reference of the specific NodeDescriptor by its id
    /// </summary>
    /// <param name="id">the nodeid to search</param>
    /// <value>
    /// the NodeDescriptor if he found an node with this id, or a default NodeDescriptor if no descriptor was found
    /// </value>
    NodeDescriptor this[SCHEMA.ST4.Core.Id id] { get; }

    /// <summary>
    /// Method to get a reference of the specific NodeDescriptor by its id
    /// </summary>
    /// <param name="node">The node to search</param>
    /// <value>
    /// the NodeDescriptor if he found an node with this id, or a default NodeDescriptor if no descriptor was found
    /// </value>
    NodeDescriptor this[SCHEMA.ST4.Core.Node node] { get; }

    /// <summary>
    /// True will indicate that the data of this index type is always appended.
    /// </summary>
    bool IsIncremental { get; }
  }

  /// <summary>
  /// Tracks which data values are referenced by which nodes, so one data value can belong to
  /// several nodes.
  /// </summary>
  public interface IDataValueNodes {
    /// <summary>
    /// Add a reference from the specific datavalue to the specific node.
    /// </summary>
    /// <param name="nodeId"></param>
    /// <param name="dataValueId"></param>
    void Add(SCHEMA.ST4.Core.Id nodeId, SCHEMA.ST4.Core.Id dataValueId);

    /// <summary>
    /// Remove reference to the specific id to the specific node.
    /// </summary>
    /// <param name="nodeId"></param>
    /// <param name="dataValueId"></param>
    void Remove(SCHEMA.ST4.Core.Id nodeId, SCHEMA.ST4.Core.Id dataValueId);

    /// <summary>
    /// Remove reference of the specific datavalue to all associated nodes.
    /// </summary>
    /// <param name="dataValueId"></param>
    void Remove(SCHEMA.ST4.Core.Id dataValueId);

    /// <summary>
    /// Returns the ids of all nodes that reference the given data value.
    /// </summary>
    SCHEMA.ST4.Core.Ids this[SCHEMA.ST4.Core.DataValue dataValue] { get; }

    /// <summary>
    /// True if the given node references the data value.
    /// </summary>
    bool Exists(SCHEMA.ST4.Core.Id nodeId, SCHEMA.ST4.Core.DataValue dv);

    /// <summary>
    /// True will indicate that the data of this index type is always appended.
    /// </summary>
    bool IsIncremental { get; }
  }

  /// <summary>
  /// Receives counters and events for monitoring the index service: indexed objects, searches,
  /// failures, queue size and version.
  /// </summary>
  public interface IMonitoringInterface {
    void IndexedObjects(int indexedObjects);
    void SearchCalls();
    void SearchFails();

    /// <summary>
    /// Finishes the search and sets the aggregate time in average and the number of found objects
    /// </summary>
    /// <param name="value"></param>
    /// <param name="foundObjects"></param>
    void EndSearch(double value, int foundObjects);
    /// <summary>
    /// The current index version, as also returned by IVersionItem.MaxVersion.
    /// </summary>
    void SetVersion(long value);
    void RebuildIncremental();
    void ExceptionOccured();
    void ObjectsInQueue(int objectsInQueue);

    /// <summary>
    /// One node indexed using the custom indexing.
    /// </summary>
    void CustomScriptIndexed();
  }
}
