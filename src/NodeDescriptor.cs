/*
 * Describes an index node by its database description, its link path description and a running
 * count of children. A null or empty link path marks the node as root. Children are numbered
 * through NextChildNumber, and IsSaved is a flag that callers set and read.
 */
using System;

using SCHEMA.ST4.Core;
using SCHEMA.ST4.Core.Exceptions;
using SCHEMA.ST4.Index.Core.ProjectExceptions;
using Siemens.Automation.ST4.Commons.Logging;

namespace SCHEMA.ST4.Index.Core
{
	public class NodeDescriptor
	{
		#region fields
		private int		childsCount;
		private string	databaseDescription;
		public string LinkPathDescription;
		private bool	isSaved=false;
		public readonly bool IsRootNode=false;
		#endregion 

		#region constructors
		public NodeDescriptor(string databaseDescription,string linkPathDescription)
		{
			if(databaseDescription==null)
			{
				IndexCoreAssertion exception=new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0059);
				Logger.Log(GetType(),exception);
				throw exception;
			}

			LinkPathDescription=linkPathDescription;
			this.databaseDescription=databaseDescription;
			childsCount=0;

			// Computed only here, so a later change to LinkPathDescription does not change
			// IsRootNode.
			IsRootNode=	(LinkPathDescription==null || LinkPathDescription.Equals(string.Empty));

		}

		public bool IsSaved
		{
			get
			{return isSaved;}
			set
			{isSaved=value;}
		}

		public NodeDescriptor(string databaseDescription,string linkPathDescription,int childsCount):this(databaseDescription,linkPathDescription)
		{
			// The chained constructor has already checked the description, so this one only
			// rejects a negative child count.
			if(childsCount<0)
			{
				IndexCoreAssertion exception=new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0060);
				Logger.Log(GetType(),exception);
				throw exception;
			}
			this.childsCount=childsCount;
		}
		#endregion

		#region properties
		public int NextChildNumber
		{
			get
			{
				// Each read increments the count: with a count of 2 it returns 3 and Count becomes
				// 3.
				return ++childsCount;
			}
		}
		public int Count
		{
			get
			{return childsCount;}
		}

		public string Description
		{
			get{return databaseDescription;}
			set 
			{
				databaseDescription = value;
			}
		}
		#endregion


	}
}
