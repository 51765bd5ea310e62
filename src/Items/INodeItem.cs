namespace SCHEMA.ST4.Index.Core.Items {
  using SCHEMA.ST4.Core;
  using Server;

  /// <summary>
  /// All Items which want to write into a database should extend this interface.
  /// </summary>
  public interface INodeItem : IItem {
    /// <summary>
    /// This Method will Load all NodeDescriptors from the database and return the count of them.
    /// </summary>
    /// <param name="descriptors"></param>
    /// <returns></returns>
    int ReadNodes(INodeDescriptors descriptors);

    /// <summary>
    /// This Method will delete a Node from the database
    /// </summary>
    /// <param name="nodeId">Id of the Node which should get deleted</param>
    /// <returns>1 if the Node was deleted</returns>
    int DeleteNode(long nodeId);

    /// <summary>
    /// Property to get the Count of Nodes in the database
    /// </summary>
    long NodeCount { get; }

    /// <summary>
    /// This Method will Insert the SubNodes of a Node
    /// </summary>
    /// <param name="node"></param>
    /// <param name="descriptor"></param>
    void InsertSubNodes(Node node, NodeDescriptor descriptor);


    /// <summary>
    /// This Method will Delete a Link from the database
    /// </summary>
    /// <param name="linkId">Id of the Link which should get deleted</param>
    int DeleteLink(long linkId);


    /// <summary>
    /// This Method will update the count of children of a Node in the database
    /// </summary>
    /// <param name="nodeId">Id of the Node which children count should get updated</param>
    /// <param name="newCount">new Value for count of children</param>
    int UpdateChildCount(long nodeId, long newCount);


    /// <summary>
    /// This Method will load the Descriptor of a Node from the Database
    /// </summary>
    /// <param name="nodeId">Id of the Node which descriptor should get loaded</param>
    /// <returns>the NodeDescriptor</returns>
    NodeDescriptor LoadDescriptor(long nodeId);


    /// <summary>
    /// This Method will add the descriptor of a node into the database.
    /// </summary>
    void Add(FullNodeDescription description);

    /// <summary>
    /// This Method will add a link into the database
    /// </summary>
    /// <param name="id">Id of the Link</param>
    /// <param name="source">Id of the source Node</param>
    /// <param name="target">Id of the target Node</param>
    /// <param name="treeposition">treeposition</param>
    /// <param name="linkpath">linkpath</param>
    /// <param name="isParentLink">Is this a Parent link</param>
    int AddLink(long id, long source, long target, string treeposition, string linkpath, bool isParentLink);


    /// <summary>
    /// Check if a Node exists
    /// </summary>
    /// <param name="nodeId">Nodeid to search for</param>
    /// <returns>True, if the node exists</returns>
    bool NodeExists(long nodeId);

    /// <summary>
    /// Updates the link id in the database
    /// </summary>
    /// <param name="oldId"></param>
    /// <param name="newId"></param>
    void UpdateLinkId(long oldId, long newId);
  }
}
