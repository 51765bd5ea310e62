namespace SCHEMA.ST4.Index.Core.Items {
  using System;
  using System.Data;
  using SCHEMA.ST4.Core;

  /// <summary>
  /// Keeps the nodes (tree position, link path, child count, node type, parent link) in the table
  /// node and the links that are stored on their own in the table link.
  /// </summary>
  internal class NodeItem : SqliteItem, INodeItem {
    public NodeItem(ItemsFactory factory) : base(factory, "Node") {
      table("node", "id INTEGER PRIMARY KEY, class INTEGER, link INTEGER, parent INTEGER, linkclass INTEGER, created INTEGER, "
        + "createdtime DATETIME, treeposition TEXT, linkpath TEXT, childcount INTEGER NOT NULL DEFAULT 0, nodetype TEXT");
      table("link", "id INTEGER PRIMARY KEY, source INTEGER NOT NULL, target INTEGER NOT NULL, treeposition TEXT, linkpath TEXT, "
        + "isparent INTEGER NOT NULL");
      index("node_treeposition", "node", "treeposition");
      index("node_parent", "node", "parent");
      index("link_source", "link", "source");
      index("link_target", "link", "target");
    }

    /// <summary>
    /// Adds a descriptor, marked saved, for every node with a tree position.
    /// </summary>
    public int ReadNodes(INodeDescriptors descriptors) {
      int count = 0;
      read("SELECT id, treeposition, linkpath, childcount FROM node WHERE treeposition IS NOT NULL", r => {
        descriptors.Add(new Id(r.GetInt64(0)), descriptor(r));
        count++;
      });
      return count;
    }

    /// <summary>
    /// Deletes the node and its node-value relations; id 0 names no node and deletes nothing.
    /// </summary>
    public int DeleteNode(long nodeId) {
      if (nodeId == 0) return 0;
      execute("DELETE FROM nodedatavalue WHERE node = @p0", nodeId);
      return execute("DELETE FROM node WHERE id = @p0", nodeId);
    }

    /// <summary>
    /// The number of stored nodes.
    /// </summary>
    public long NodeCount {
      get { return Convert.ToInt64(scalar("SELECT COUNT(*) FROM node")); }
    }

    /// <summary>
    /// Stores the node at the position of its descriptor, with the descriptor's child count.
    /// </summary>
    public void InsertSubNodes(Node node, NodeDescriptor descriptor) {
      FullNodeDescription description = new FullNodeDescription(node, descriptor.Description, descriptor.LinkPathDescription,
        descriptor.IsRootNode ? 'r' : 't');
      description.ChildrenCount = descriptor.Count;
      Add(description);
    }

    /// <summary>
    /// Deletes the link; id 0 names no link and deletes nothing.
    /// </summary>
    public int DeleteLink(long linkId) {
      if (linkId == 0) return 0;
      return execute("DELETE FROM link WHERE id = @p0", linkId);
    }

    /// <summary>
    /// Sets the child count of the node.
    /// </summary>
    public int UpdateChildCount(long nodeId, long newCount) {
      return execute("UPDATE node SET childcount = @p1 WHERE id = @p0", nodeId, newCount);
    }

    /// <summary>
    /// The descriptor of a stored node, marked saved, or null.
    /// </summary>
    public NodeDescriptor LoadDescriptor(long nodeId) {
      NodeDescriptor result = null;
      read("SELECT id, treeposition, linkpath, childcount FROM node WHERE id = @p0 AND treeposition IS NOT NULL",
        r => result = descriptor(r), nodeId);
      return result;
    }

    /// <summary>
    /// Stores the node or replaces what is stored of it; a stored child count is never lowered.
    /// </summary>
    public void Add(FullNodeDescription description) {
      execute("INSERT INTO node (id, class, link, parent, linkclass, created, createdtime, treeposition, linkpath, childcount, nodetype) "
        + "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10) ON CONFLICT (id) DO UPDATE SET class = excluded.class, "
        + "link = excluded.link, parent = excluded.parent, linkclass = excluded.linkclass, created = excluded.created, "
        + "createdtime = excluded.createdtime, treeposition = excluded.treeposition, linkpath = excluded.linkpath, "
        + "childcount = MAX(childcount, excluded.childcount), nodetype = excluded.nodetype",
        description.Id, description.NodeClass, description.Link, description.ParentNode, description.LinkClass, description.Created,
        description.CreatedTime, description.Treeposition, description.LinkPath, description.ChildrenCount, description.NodeType.ToString());
    }

    /// <summary>
    /// Stores the link when source and target are stored, its tree position and link path being
    /// the source's followed by the given parts. A parent link moves the target and everything
    /// below it to the new position. Returns the number of rows stored.
    /// </summary>
    public int AddLink(long id, long source, long target, string treeposition, string linkpath, bool isParentLink) {
      string[] old = isParentLink ? position("SELECT treeposition, linkpath FROM node WHERE id = @p0", target) : null;
      int rows = execute("INSERT OR REPLACE INTO link (id, source, target, treeposition, linkpath, isparent) "
        + "SELECT @p0, s.id, t.id, s.treeposition || @p3, IFNULL(s.linkpath, '') || @p4, @p5 FROM node s, node t "
        + "WHERE s.id = @p1 AND t.id = @p2", id, source, target, treeposition, linkpath, isParentLink ? 1 : 0);
      if (rows > 0 && old != null && old[0] != null) {
        string[] moved = position("SELECT treeposition, linkpath FROM link WHERE id = @p0", id);
        execute("UPDATE node SET parent = @p1, link = @p2 WHERE id = @p0", target, source, id);
        foreach (string name in new string[] { "node", "link" })
          execute("UPDATE " + name + " SET treeposition = @p2 || substr(treeposition, length(@p0) + 1), "
            + "linkpath = @p3 || substr(IFNULL(linkpath, ''), length(@p1) + 1) WHERE substr(treeposition, 1, length(@p0)) = @p0",
            old[0], old[1] ?? "", moved[0], moved[1]);
      }
      return rows;
    }

    /// <summary>
    /// True if the node is stored.
    /// </summary>
    public bool NodeExists(long nodeId) {
      return exists("SELECT 1 FROM node WHERE id = @p0", nodeId);
    }

    /// <summary>
    /// Gives the stored link the new id.
    /// </summary>
    public void UpdateLinkId(long oldId, long newId) {
      execute("UPDATE OR REPLACE link SET id = @p1 WHERE id = @p0", oldId, newId);
    }

    private string[] position(string sql, long id) {
      string[] result = null;
      read(sql, r => result = new string[] { r.IsDBNull(0) ? null : r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1) }, id);
      return result;
    }

    private static NodeDescriptor descriptor(IDataRecord r) {
      NodeDescriptor result = new NodeDescriptor(r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), Convert.ToInt32(r.GetValue(3)));
      result.IsSaved = true;
      return result;
    }
  }
}
