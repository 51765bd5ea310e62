using System;
using System.Collections;
using SCHEMA.ST4.Core;
using SCHEMA.ST4.Index.Core.ProjectExceptions;
using Siemens.Automation.ST4.Commons.Logging;

namespace SCHEMA.ST4.Index.Core
{
	public class DataValueNodesCombination : IDataValueNodes
	{
		public DataValueNodesCombination(int size)
		{
			// Below 10 the table uses its own default capacity instead of the given size.
			if(size < 10)
				collection = new Id2ObjectHashtable();
			else
				collection = new Id2ObjectHashtable(size);
		}

		public void Add(Id nodeId, Id dataValueId)
		{
			if(this.collection == null)
			{
				IndexCoreAssertion exc = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0031, new string[0]);
				Logger.Log(this.GetType(), exc);
				throw exc;
			}

			// Affected node-dataValue relation
			object o = collection.Get(dataValueId);

			// Store new node-dataValue relation
			if(o == null) // first relation codez
				collection.Add(dataValueId, nodeId);
			else if(o is Id)
			{
				// second relation codez
				if(!(o.Equals(nodeId)))
				{
					// different nodes -> add second
					Ids l = new Ids();
					l.Add((Id)o);
					l.Add(nodeId);
					collection.Set(dataValueId, l); // store change
				}
			}
			else // more than two relation codez on this dataValue
			{
				Ids l = (Ids)o;
				// A node already in the list is not added again.
				if(!l.Contains(nodeId))
					l.Add(nodeId);
			}
		}

		public void Remove(Id nodeId, Id dataValueId)
		{
			if(this.collection == null)
			{
				IndexCoreAssertion exc = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0032, new string[0]);
				Logger.Log(this.GetType(), exc);
				throw exc;
			}

			// Affected node-dataValue relation
			object o = collection.Get(dataValueId);
			if(o != null)
			{
				if(o is Id)
				{
					// We remove a Node in a one Node DataValue combination
					if(nodeId.Equals(o))
						collection.Remove(dataValueId);
				}
				else
				{
					// More node-dataValue relations
					Ids l = (Ids)o;
					l.Remove(nodeId);
					// When one node is left, the list goes back to a single Id so the one-node
					// form stays the same everywhere.
					if(l.Count == 1) // store Node-DataValue as one relation
					{
						// Get Id of only relation
						IEnumerator e = l.GetEnumerator();
						e.MoveNext();
						if(e.Current == null)
						{
							IndexCoreAssertion exc = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0033, new string[0]);
							Logger.Log(this.GetType(), exc);
							throw exc;
						}
						collection.Set(dataValueId, e.Current); // replace list by remaining node
					} // else the combination still had the second relation, there is nothing to store
				}
			}
		}

		/// <summary>
		/// Removes a DataValue from the collection when its removed completely
		/// </summary>
		/// <param name="dataValueId">id of dataValue to remove</param>
		public void Remove(Id dataValueId)
		{
			// dataValue has been deleted from database
			// we can remove it completely from the nodeAndDataValues collection
			collection.Remove(dataValueId);
		}

		/// <summary>
		/// Returns null for an unknown dataValue. A list that is already stored is handed back as
		/// it is, while a single Id is wrapped in a new list.
		/// </summary>
		public Ids this[DataValue dataValue]
		{
			get
			{
				Ids result = null;
				object o = collection.Get(dataValue.Id);
				if(o is Ids)
					result = (Ids)o;
				else if(o is Id)
				{
					result = new Ids();
					result.Add((Id)o);
				}

				return result;
			}
		}

		/// <summary>
		/// Return result from Ids.Contains(id), which returns true if the given id occures justifying the
		/// search in order to speed up response time. Without this function we have to make a copy
		/// from here which is expansive.
		/// If the Id occurs we have to make a copy because we can not give back the result directly due
		/// to a threatening race condition
		/// </summary>
		/// <param name="nodeId">Node-Id</param>
		/// <param name="dataValue">DataValue</param>
		/// <returns></returns>
		public bool Exists(Id nodeId, DataValue dataValue)
		{
			if(this.collection == null)
			{
				IndexCoreAssertion exc = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0034, new string[0]);
				Logger.Log(this.GetType(), exc);
				throw exc;
			}

			bool result = false;
			object o = collection.Get(dataValue.Id);
			if(o is Ids)
				result = ((Ids)o).Contains(nodeId);
			else if(o is Id)
				result = nodeId.Equals(o);

			return result;
		}

		public bool IsIncremental
		{
			get
			{
				// Always false for this type.
				return false;
			}
		}

		#region Private Data
		private Id2ObjectHashtable collection;
		#endregion
	}
}
