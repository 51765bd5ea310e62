using System;
using System.Collections;
using Siemens.Automation.ST4.Commons.Logging;
using SCHEMA.ST4.Core;
using SCHEMA.ST4.Index.Core.Items;
using ProjectExceptions = SCHEMA.ST4.Index.Core.ProjectExceptions;

namespace SCHEMA.ST4.Index.Core
{

	/// <summary>
	/// NodeCoder impolementeted cache for NodeDescripsions
	/// </summary>
  public class CostLimitedNodeDescriptors : NodeCoder, INodeDescriptors
	{
    #region Private fields

    /// <summary>
    /// The cost-limited cache can drop descriptors; lookups that miss reload them from nodeItem.
    /// </summary>
    private Id2ObjectCostLimitedCache descriptors;
    private INodeItem nodeItem;

    //counter for setting node code
    private int rootNodesCount = 0;

    private NodeDescriptionDeleted descriptorDeleted;

    /// <summary>
    /// Delegate for deleted itens
    /// </summary>
    public NodeDescriptionDeleted DescriptorDeleted
    {
      get { return descriptorDeleted;}
      set { descriptorDeleted = value; }
    }

    #endregion

    #region Public interface

    /// <summary>
    /// Description for construct CostLimitedNodeDescriptors
    /// </summary>
    /// <param name="cacheSize">size</param>
    /// <param name="information">ItemsInformation</param>
    public CostLimitedNodeDescriptors(uint cacheSize, ItemsInformation information)
      : base(information.NodeCodeStringLength)
    {
      if (information == null)
      {
        ProjectExceptions.IndexCoreAssertion ie =
          new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0027);
        Logger.Log(this.GetType(), ie);
        throw ie;
      }
      descriptors = new Id2ObjectCostLimitedCache(cacheSize);
      nodeItem = information.NodeItem;
    }

    /// <summary>
    /// Adding of NodeDescriptor via pair of Id,NodeDescriptor
    /// </summary>
    /// <param name="id">Id for node</param>
    /// <param name="descriptor">NodeDescriptor for node</param>
    public void Add(Id id, NodeDescriptor descriptor)
    {
      if (id.GetValue()<0 || descriptor == null)
      {
        ProjectExceptions.IndexCoreAssertion ie =
          new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0023);
        Logger.Log(this.GetType(), ie);
        throw ie;
      }

      // A root descriptor's description is decoded as a node code, and the highest value seen
      // moves the counter for new root codes; NextRoot then hands out the value after it.
      if (descriptor.IsRootNode && StringToInt(descriptor.Description) >= rootNodesCount)
        rootNodesCount = StringToInt(descriptor.Description) + 1;
      // A failing Add is logged as an ambiguous id and swallowed, so the descriptor already cached
      // stays.
      try
      {
        descriptors.Add(id, descriptor);
      }//may be one is exists
      catch
      {
        SCHEMA.Commons.Logging.Log.Warn("Node with id {0} is ambig", id);
      }
    }

    /// <summary>
    /// Overloaded version of public member Add
    /// </summary>
    /// <param name="nodeId">Id of node</param>
    /// <param name="dataBaseDescription">Node name</param>
    /// <param name="linkClassdescription">Parent link name</param>
    /// <param name="childCount">Number of children if 0 than unknown</param>
    /// <returns>NodeDescriptor</returns>
    public NodeDescriptor Add(Id nodeId, string dataBaseDescription, string linkClassdescription, int childCount)
    {
      if (dataBaseDescription == null)
      {
          ProjectExceptions.IndexCoreAssertion ie =
              new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0024);
          Logger.Log(this.GetType(), ie);
          throw ie;
      }

      // Link names shorter than 3 characters are stored as null; a null linkClassdescription
      // throws here.
      if (linkClassdescription.Length < 3) linkClassdescription = null;
      NodeDescriptor descriptor = new NodeDescriptor(dataBaseDescription, linkClassdescription, childCount);
      this.Add(nodeId, descriptor);

      return descriptor;
    }

    /// <summary>
    /// Getting new root node Id
    /// </summary>
    public int NextRoot { get { return rootNodesCount++; } }

    /// <summary>
    /// Remove all descriptions from cache
    /// </summary>
    /// <param name="node">Node</param>
    /// <returns>True if all is OK</returns>
    public bool Remove(Node node)
    {
        if (node == null)
        {
            ProjectExceptions.IndexCoreAssertion ie =
              new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0025);
            Logger.Log(this.GetType(), ie);
            throw ie;
        }

        if (descriptors.Contains(node.Id))
        {
          descriptors.Remove(node.Id);
          
          // Subscribers are told only when a cached descriptor was actually removed.
          if (DescriptorDeleted!= null) DescriptorDeleted(node.Id.GetValue());
          
          return true;
        }
        else
          return false;
    }

    /// <summary>
    /// Remove all descriptors from cache
    /// </summary>
    /// <param name="node">StObject.Data</param>
    /// <returns>True if all is OK</returns>
    public bool Remove(StObject.Data node)
    {
      if (node == null)
      {
        ProjectExceptions.IndexCoreAssertion ie =
          new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0026);
        Logger.Log(this.GetType(), ie);
        throw ie;
      }

      if (descriptors.Contains(node.Id))
      {
        descriptors.Remove(node.Id);

        if (DescriptorDeleted != null) DescriptorDeleted(node.Id.GetValue());

        return true;
      }
      else
        return false;
    }

    ///<summary>
    /// removes node description for associated with node
    /// </summary>
    public void Remove(Id nodeId)
    {
      descriptors.Remove(nodeId);

      // Unlike the other Remove overloads, this one raises DescriptorDeleted even when nothing was
      // cached.
      if (DescriptorDeleted != null) DescriptorDeleted(nodeId.GetValue());
    }

    /// <summary>
    /// Description for method Contains
    /// </summary>
    /// <param name="id">Id</param>
    /// <returns></returns>
    public bool Contains(Id id)
    {
      // A cache miss triggers a database load, which also puts the loaded descriptor into the
      // cache.
      return descriptors.Contains(id) || this.loadDescriptor(id) != null;
    }

    /// <summary>
    /// Description for property NodeDesciptor 
    /// </summary>
    /// <param name="id">Id</param>
    /// <returns>NodeDescriptor</returns>
    public NodeDescriptor this[Id id]
    {
      get
      {
        NodeDescriptor temp = (NodeDescriptor)descriptors.Get(id);
        if (temp == null)
          temp = this.loadDescriptor(id);
        return temp;
      }
    }

    /// <summary>
    /// Gets node descriptor of the node
    /// </summary>
    /// <param name="node">Node</param>
    /// <returns>NodeDescriptor</returns>
    public NodeDescriptor this[Node node]
    {
      get
      {
        if (node == null)
        {
          ProjectExceptions.IndexCoreAssertion ie =
            new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0028);
          Logger.Log(this.GetType(), ie);
          throw ie;
        }
        return this[node.Id];
      }
    }
    #endregion

    #region NotSupported members

    /// <summary>
    /// Description for method CopyTo
    /// </summary>
    /// <param name="array">Array</param>
    /// <param name="index">Index</param>
    public void CopyTo(Array array, int index)
    {
    }

    /// <summary>
    /// Description for property IsSynchronized
    /// </summary>
    /// <returns>bool</returns>
    public bool IsSynchronized
    {
      get { return false;}
    }

    /// <summary>
    /// Description for property Count
    /// </summary>
    /// <returns>Count</returns>
    public int Count
    {
      // Counts only cached descriptors, not every descriptor in the database.
      get { return descriptors.Count; }
    }

    /// <summary>
    /// Description for property SyncRoot
    /// </summary>
    /// <returns>SyncRoot</returns>
    public object SyncRoot
    {
      get { return null; }
    }

    /// <summary>
    /// Description for method GetEnumerator
    /// </summary>
    /// <returns>IEnumerator</returns>
    public IEnumerator GetEnumerator()
    {
      return descriptors.GetEnumerator();
    }
    #endregion

    #region Internal methods

    /// <summary>
    /// Load node descrition from database.
    /// </summary>
    /// <param name="id">Id of node.</param>
    /// <returns>NodeDescription.</returns>
    private NodeDescriptor loadDescriptor(Id id)
    {
      NodeDescriptor ret = null;
      // A loaded descriptor goes through Add, so a root descriptor can also move the root counter.
      ret = nodeItem.LoadDescriptor(id.GetValue());
      if (ret != null)
        this.Add(id, ret);
      return ret;
    }
    #endregion

    /// <summary>
    /// Description for property IsIncremental
    /// </summary>
    /// <value>Always true</value>
    public bool IsIncremental { get { return true; } }
  }
}
