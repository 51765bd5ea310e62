/*
 * Counts inserted links per link class id and logs the totals. Adding a link looks up its class
 * id. A deleted object is logged at debug level and any other failure as a warning, and both
 * return 0. Dispose logs the totals and then starts an empty table.
 */
using System;
using SCHEMA.ST4.Core;
using System.Collections;
#region using directives


using SCHEMA.Commons.Logging;
using SCHEMA.ST4.Core.Exceptions;
#endregion

namespace SCHEMA.ST4.Index.Core
{
	public class LinksStatistics : IEnumerable, IDisposable
	{
		#region fields
		private Hashtable links;
		#endregion

		#region construktor
		public LinksStatistics()
		{
			links=new Hashtable();
		}
		#endregion

		#region methods
		public int Add(Link link,int insertedCount)
		{
			int count=0;
			try
			{
				count=Add(link.Class.Id.GetValue(),insertedCount);
				
			}
			catch(ObjectDeletedException e)
			{
				Log.Debug(GetType(), "Error by add link to linksstatistics", e);
			}
			catch(Exception e)
			{	
				Log.Warn(GetType(), "Error by add link to linksstatistics", e);
			}
			return count;
		}

		public int Add(long linkClass,int insertedCount)
		{
			if(!links.ContainsKey(linkClass))
				links.Add(linkClass,0);


			int count=(int)links[linkClass];

			// A zero or negative count registers the class but leaves its total as it was. For
			// example, adding 3 and then -2 returns 3 both times.
			if(insertedCount > 0)
			{
				count+=insertedCount;
				links[linkClass]=count;
			}

			return count;
		}

		public void Show()
		{
			if(links.Count>0)
			{
				Log.Info("----Statistics about inserted links-----");
				foreach(DictionaryEntry classTreesize in links)
				{
					Log.Info(GetType(),"LinkClass {0} subtree size {1}",classTreesize.Key,classTreesize.Value);
				}
			}

		}
		#endregion

		#region IEnumerable Members

		public IEnumerator GetEnumerator()
		{
			return links.GetEnumerator();
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			Show();
			links=new Hashtable();
		}

		#endregion

	}
}
