// Stand-in for the index server's remote part (SCHEMA.ST4.Index.Server): the connection that
// search clients use, which keeps the query processor handed to it at start.
using System;

namespace SCHEMA.ST4.Index.Server
{
	/// <summary>
	/// Answers the search queries of the index server.
	/// </summary>
	public interface IQueryProcessor
	{
	}

	/// <summary>
	/// The index server's connection; it serves searches through the query processor it was given.
	/// </summary>
	public class Connection : MarshalByRefObject
	{
		private static IQueryProcessor queryProcessor;

		public static IQueryProcessor QueryProcessor { get { return queryProcessor; } }

		private static void InitConnection(IQueryProcessor processor)
		{
			queryProcessor = processor;
		}
	}
}
