/*
 * Keeps a table from node Id to NodeDescriptor and uses the inherited NodeCoder, with the given
 * code length, to read descriptor strings as numbers. Add checks the id and that the description
 * is a whole number of codes, raises the root counter for root descriptors and then inserts.
 * NextRoot hands out root numbers past the largest one loaded. The Remove overloads raise the
 * DescriptorDeleted callback with the numeric id value of the removed node.
 */
using System;
using SCHEMA.ST4.Core;
using System.Collections;
using SCHEMA.ST4.Core.Exceptions;

using SCHEMA.ST4.Index.Core;
using Siemens.Automation.ST4.Commons.Logging;
using SCHEMA.ST4.Index.Core.ProjectExceptions;




namespace SCHEMA.ST4.Index.Core
{
	public class NodeDescriptors: NodeCoder, INodeDescriptors
	{
		#region fields
		private Id2ObjectHashtable descriptors;
		#endregion
		
		private NodeDescriptionDeleted	descriptorDeleted;
		/// <summary>
		/// Event wird ausgelöst, wenn eine Node entfernt wird.
		/// </summary>
		public NodeDescriptionDeleted DescriptorDeleted
		{
			get{return descriptorDeleted;}
			set{descriptorDeleted=value;}
		}

		#region methods
		public void Add(Id id,NodeDescriptor descriptor)
		{
			if(id.GetValue()<0 || descriptor == null)
			{
				IndexCoreAssertion exception=new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0062);
				Logger.Log(GetType(),exception);
				throw exception;
			}
				
			// A description is a run of codes of CharsLength characters each, so with length 5 a
			// description of 10 characters passes and one of 12 fails.
			if(descriptor.Description.Length%CharsLength!=0)
			{
				IndexCoreAssertion exception=new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0063);
				Logger.Log(GetType(),exception);
				throw exception;
			}
			
			// Tracks the largest root code already loaded. NextRoot returns the number after it,
			// so the first call after loading root 5 returns 6.
			if(descriptor.IsRootNode && StringToInt(descriptor.Description)>=rootNodesCount)
				rootNodesCount=StringToInt(descriptor.Description)+1;

			// throws exception if Id already exists
			try
			{
				// By the time this insert runs, the root counter above has already been raised,
				// and a failed insert is only logged, so the caller cannot tell it happened.
				descriptors.Add(id, descriptor);
			} 
			catch 
			{
				SCHEMA.Commons.Logging.Log.Warn("Node with id {0} is ambig" ,id);
			}
		}

		public NodeDescriptor Add(Id nodeId,string dataBaseDescription,string linkClassdescription,int childCount)
		{
			if(dataBaseDescription==null)
			{
				IndexCoreAssertion exception=new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0064);
				Logger.Log(GetType(),exception);
				throw exception;
			}

			if(linkClassdescription.Length<4)
				linkClassdescription=null;


			NodeDescriptor nd=new NodeDescriptor(dataBaseDescription,linkClassdescription,childCount);
			Add(nodeId,nd);
			// The new descriptor is returned even when the insert was rejected and only logged.
			return nd;
		}

		private int rootNodesCount =0;
		public int NextRoot
		{
			get
			{
				// Each read returns the current value and then advances it, so after root 5 is
				// loaded two reads give 6 and then 7, and reading it just to look uses up a
				// number.
				return rootNodesCount++;
			}
		}

		public bool Remove(SCHEMA.ST4.Core.Node node)
		{
			if(node==null)
			{
				IndexCoreAssertion exception=new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0065);
				Logger.Log(GetType(),exception);
				throw exception;
			}

			if(descriptors.Contains(node.Id))
			{
				descriptors.Remove(node.Id);
				if(descriptorDeleted!=null)
					descriptorDeleted(node.Id.GetValue());

				return true;
			}
			return false;
		}

		public bool Remove(SCHEMA.ST4.Core.StObject.Data node)
		{
			if(node==null)
			{
				IndexCoreAssertion exception=new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0065);
				Logger.Log(GetType(),exception);
				throw exception;
			}

			if(descriptors.Contains(node.Id))
			{
				descriptors.Remove(node.Id);

				if(descriptorDeleted!=null)
					descriptorDeleted(node.Id.GetValue());

				return true;
			}
			return false;
		}

		/// <summary>
		/// Unlike the other overloads, this one raises the callback whether or not the id was in
		/// the table.
		/// </summary>
		public void Remove(Id nodeId)
		{
			descriptors.Remove(nodeId);
			if(descriptorDeleted!=null)
				descriptorDeleted(nodeId.GetValue());
		}

		public bool Contains(Id id)
		{
			return descriptors.Contains(id);
		}

		#endregion

		#region constructors
		public NodeDescriptors(int nodeDescriptorLength):base(nodeDescriptorLength)
		{
			this.descriptors=new Id2ObjectHashtable();
		}
		#endregion

		#region properties
		public NodeDescriptor this[Id id]
		{
			get{return (NodeDescriptor)descriptors.Get(id);}

		}

		public NodeDescriptor this[Node node]
		{
			get
			{
				if(node==null)
				{
					IndexCoreAssertion exception=new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0066);
					Logger.Log(GetType(),exception);
					throw exception;
				}
				return this[node.Id];
			}
		}

		public void CopyTo(Array array,int index)
		{
		}

		public bool IsSynchronized
		{
			get
			{return false;}
		}

		public int Count
		{
			get{return descriptors.Count;}
		}

		public object SyncRoot
		{
			get
			{return null;}
		}

		#endregion

		#region IEnumerable Members

		public IEnumerator GetEnumerator()
		{
			// Enumerates only the descriptors; their ids are not part of the sequence.
			return descriptors.Values.GetEnumerator();
		}

		#endregion

		#region INodeDescriptors Members

		public bool IsIncremental
		{
			get
			{
				return false;
			}
		}

		#endregion

	}
}
