using SCHEMA.ST4.Core;

namespace SCHEMA.ST4.Index.Core
{
	/// <summary>
	/// Description of a Node which can't be imported in a script by just a dump file.
	/// </summary>
	/// <remarks>
	/// Normally <see cref="Node"/>s will be imported with its <see cref="NodeClass"/>
	/// and <see cref="Link"/>; contrary thereto its treeposition (like '100.3.2'),
	/// its childrencount and its link-path (like 'structure/geometry/solid/solidDescription')
	/// also will be stored in the database. Thus this description is necessary in order to update
	/// these attributes during scriptimports additionally.
	/// </remarks>
	public class FullNodeDescription
	{
		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="node">Node</param>
		/// <param name="treePosition">TreePosition of the node</param>
		/// <param name="linkposition">LinkPath of the node</param>
		/// <param name="nodeType">"NodeType" (t, d, zt)</param>
		public FullNodeDescription(
			Node node,
			string treePosition,
			string linkposition,
			char nodeType)
		{
			this.Treeposition = treePosition;
			this.LinkPath = linkposition;
			this.NodeType = nodeType;
			this.Id = node.Id.GetValue();
			this.NodeClass = node.Class.Id.GetValue();
			this.Link = node.ParentLink != null ? node.ParentLink.Id.GetValue() : -1;
			this.ParentNode = node.ParentLink != null ? node.ParentLink.Source.Id.GetValue() : -1;
			this.Created = node.CreationVersion.Number;
			this.CreatedTime = node.CreationVersion.Timestamp;
			this.LinkClass = node.ParentLink != null ? node.ParentLink.Class.Id.GetValue() : -1;
		}

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="nodeId">Node</param>
		/// <param name="treePosition">TreePosition of the node</param>
		/// <param name="linkposition">LinkPath of the node</param>
		/// <param name="nodeType">"NodeType" (t, d, zt)</param>
		public FullNodeDescription(
			long nodeId,
			string treePosition,
			string linkposition,
			char nodeType)
		{
			// NodeClass, ParentNode and LinkClass keep their defaults here (0, -1, and 0 for
			// LinkClass).
			this.Treeposition = treePosition;
			this.LinkPath = linkposition;
			this.NodeType = nodeType;
			this.Id = nodeId;
		}

		public FullNodeDescription(
			long id,
			long nodeClass,
			long link,
			long parentNode,
			long created,
			System.DateTime createdTime,
			long linkClass)
		{
			this.Id = id;
			this.NodeClass = nodeClass;
			this.Link = link;
			this.ParentNode = parentNode;
			this.Created = created;
			this.CreatedTime = createdTime;
			this.LinkClass = linkClass;
		}


		public readonly long Id;
		public readonly long NodeClass = 0;
		public long Link = -1;
		public readonly long ParentNode = -1;
		public string Treeposition = null;
		public int ChildrenCount = 0;
		public string LinkPath = null;
		public long Created = 0;
		public System.DateTime CreatedTime;
		public readonly char NodeType = 't';

		public readonly long LinkClass;

		public NodeLink[] ChildrenNodes = null;
		/// <summary>
		/// The first child is stored without a check; after that a child id already present is
		/// skipped and its link is not updated. Each add copies the array, so a run of adds costs
		/// O(n²).
		/// </summary>
		public void AddChildrenNode(long childrenNode, long link)
		{
			if(ChildrenNodes == null)
				ChildrenNodes = new NodeLink[]{new NodeLink(childrenNode, link)};
			else if(!ContainsChildrenNode(childrenNode))
			{
				// Add node-ref
				NodeLink[] n = ChildrenNodes;

				ChildrenNodes = new NodeLink[n.Length + 1];
				n.CopyTo(ChildrenNodes, 0);
				ChildrenNodes[ChildrenNodes.Length -1] = new NodeLink(childrenNode, link);
			}
		}

		public bool ContainsChildrenNode(long childrenNode)
		{
			bool result = false;
			if(ChildrenNodes != null)
			{
				for(int idx = 0; idx < ChildrenNodes.Length && !result; idx ++)
					result = ChildrenNodes[idx].Node == childrenNode;
			}
			return result;
		}

		public struct NodeLink
		{
			public long Node;
			public long Link;
			public NodeLink(long node, long link)
			{
				this.Node = node;
				this.Link = link;
			}
		}

		public struct Description
		{
			public string NodeDescription;
			public string LinkDescription;
			public Description(string nodeDescription, string linkDescription)
			{
				this.NodeDescription = nodeDescription;
				this.LinkDescription = linkDescription;
			}
		}
		public Description[] Descriptions = null;
		/// <summary>
		/// Entries are unique by node description; a repeated description keeps the first link
		/// description.
		/// </summary>
		public void AddZTreeDescription(
			string nodeDescription,
			string linkDescription)
		{
			Description desc = new Description(nodeDescription, linkDescription);
			if(Descriptions == null)
				Descriptions = new Description[]{new Description(nodeDescription, linkDescription)};
			else if(!ContainsZTreeDescription(nodeDescription))
			{
				// Add node-ref
				Description[] n = Descriptions;

				Descriptions = new Description[n.Length + 1];
				n.CopyTo(Descriptions, 0);
				Descriptions[Descriptions.Length -1] = desc;
			}
		}

		public bool ContainsZTreeDescription(string description)
		{
			bool result = false;
			if(Descriptions != null)
			{
				for(int i = 0; i < Descriptions.Length && !result; i ++)
					result = Descriptions[i].NodeDescription == description;
			}
			return result;
		}
	}
}
