/*
 * Holds one link class as its id, its coded form and its name, all fixed once built. The
 * constructor logs and throws the same assertion for a null code or a null name, so both fields
 * are never null.
 */
using System;

using SCHEMA.ST4.Core;
using SCHEMA.ST4.Index.Core.ProjectExceptions;
using Siemens.Automation.ST4.Commons.Logging;

namespace SCHEMA.ST4.Index.Core
{
	public class LinkClassDescriptor
	{
		#region fields
		public readonly long		Id;
		public readonly string		Code;
		public readonly string		Name;
		#endregion 

		#region constructors
		public LinkClassDescriptor(long id,string code,string name)
		{
			if(code==null)
			{
				IndexCoreAssertion exception=new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0055);
				Logger.Log(GetType(),exception);
				throw exception;
			}
			else if(name==null)
			{
				IndexCoreAssertion exception=new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0055);
				Logger.Log(GetType(),exception);
				throw exception;
			}

			Id=id;
			Code=code;
			Name=name;

		}
		#endregion
	}
}
