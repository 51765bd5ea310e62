/*
 * Keeps link class descriptors keyed by id and gives each one a four-character code that the
 * inherited NodeCoder makes from a running counter. Loading known id, code and name triples raises
 * the counter to the highest loaded code. Registering a new id takes the next number and reports
 * it through the storeLinkClass delegate. Lookups work by id or by name.
 */
using System;
using System.Collections;

using SCHEMA.ST4.Core;
using SCHEMA.ST4.Index.Core.ProjectExceptions;
using Siemens.Automation.ST4.Commons.Logging;


namespace SCHEMA.ST4.Index.Core
{
	public class LinkClassDescriptors:NodeCoder,ICollection
	{
		#region fields
		private const int			LinkClassDescriptorLength=4;
		private Hashtable			collection;
		private int					count;
		private StoreElement		storeLinkClass;
		#endregion

		#region constructor
		public LinkClassDescriptors(StoreElement storeLinkClass):base(LinkClassDescriptorLength)
		{
			if(storeLinkClass==null)
			{
				IndexCoreAssertion exception=new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0056);
				Logger.Log(GetType(),exception);
				throw exception;
			}
			this.storeLinkClass=storeLinkClass;
			collection=new Hashtable();
			count=0;
		}
		#endregion

		#region methods
		public string this[string LinkClassName]
		{
			get
			{
				// The name lookup scans every descriptor and returns the code of the first match
				// in hashtable order, or null if none matches.
				foreach(LinkClassDescriptor lcd in collection.Values)
					if(lcd.Name.Equals(LinkClassName))
						return lcd.Code;
				return null;
			}
		}


		public void CopyTo(Array array,int index)
		{
			collection.CopyTo(array,index);
		}

		/// <summary>
		/// Returns the existing code for a known id. Otherwise it issues the next code, so the
		/// first new class is coded from 1, and reports it through storeLinkClass. Codes come from
		/// the counter, which descriptors loaded by the other Add advance past their codes.
		/// </summary>
		public string Add(long  id,string linkName)
		{	
			if(collection.ContainsKey(id))
				return ((LinkClassDescriptor)collection[id]).Code;
			else
			{
				LinkClassDescriptor lcd=new LinkClassDescriptor(id,base.IntToString(count=count+1),linkName);
				collection.Add(id,lcd);
				storeLinkClass.Invoke(id,lcd.Code,lcd.Name);
				return lcd.Code;
			}
		}

		public void Add(long  id,string linkDescription,string linkName)
		{
			// A loaded code must be exactly as long as the coder's four-character length, or it is
			// rejected.
			if(linkDescription==null || linkName==null || linkDescription.Length!=LinkClassDescriptorLength)
			{
				IndexCoreAssertion exception=new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0057);
				Logger.Log(GetType(),exception);
				throw exception;
			}
			
			if(!collection.ContainsKey(id))
			{
				LinkClassDescriptor lcd=new LinkClassDescriptor(id,linkDescription,linkName);
				collection.Add(id,lcd);
				// Keeps the counter at the largest loaded code. For example, if codes worth 7 and
				// then 3 are loaded, count stays 7, so the next new id gets 8.
				count=Math.Max(count,StringToInt(linkDescription));
			}
		}
		#endregion

		#region properties
		public bool IsSynchronized
		{
			get
			{return collection.IsSynchronized;}
				
		}

		public int Count
		{
			get{return collection.Count;}
		}

		public string this[long id]
		{
			get
			{
				return collection.ContainsKey(id)? ((LinkClassDescriptor)collection[id]).Code:null;
			}
		}

		public object SyncRoot
		{
			get
			{return collection.SyncRoot;}
		}
		#endregion

		#region IEnumerable Members

		public System.Collections.IEnumerator GetEnumerator()
		{
			return collection.GetEnumerator();
		}

		#endregion
	}
}
