// Stand-in for the application server's connection (SCHEMA.ST4.Core.Server) and its host
// (SCHEMA.ST4.Server.Host): logon, object data, content slices and version differences, served
// from the repository file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Security;
using System.Threading;
using SCHEMA.ST4.Core;
using SCHEMA.ST4.Core.Server;

namespace SCHEMA.ST4.Core.Server
{
	/// <summary>
	/// A client's connection to the application server. Every call but Logout needs a security
	/// token the connection handed out and has not ended; version 0 is the current version.
	/// </summary>
	public interface IConnection
	{
		ICollection GetObjectDataById(long token, long version, Id id, int fetch, AspectSelector aspectSelector);
		ICollection GetObjectDataById(long token, long version, Ids ids, int fetch, AspectSelector aspectSelector);
		byte[] GetStreamBytes(long token, long transaction, Id id, long version, long position, int count);
		char[] GetTextChars(long token, long transaction, Id id, long version, long position, int count);
		Ids GetDifference(long token, ref long fromVersion, long toVersion, int maxObjects);
		void Logout(long token);
	}

	/// <summary>
	/// A collection of object data looked up by id.
	/// </summary>
	public interface IObjectCollection : IEnumerable<StObject.Data>
	{
		int Count { get; }
		StObject.Data Get(Id id);
		void Set(StObject.Data obj);
		void Add(StObject.Data obj);
	}

	/// <summary>
	/// The connection to the repository file configured by the application setting
	/// "repositoryFile". It publishes itself for remoting, so it has a lifetime lease.
	/// </summary>
	public class Connection : MarshalByRefObject, IConnection
	{
		private static long lastToken = DateTime.UtcNow.Ticks;

		private readonly Repository repository;
		private readonly HashSet<long> tokens = new HashSet<long>();

		protected Connection()
		{
			repository = Repository.Open();
			RemotingServices.Marshal(this);
		}

		/// <summary>
		/// Logs on with the repository's account and returns a new security token; 0 for a wrong
		/// user or password.
		/// </summary>
		public long Logon(string user, string password)
		{
			RepositoryState state = repository.Current;
			if (user != state.User || password != state.Password) return 0;
			long token = Interlocked.Increment(ref lastToken);
			lock (tokens) tokens.Add(token);
			return token;
		}

		/// <summary>
		/// Ends a security token; an ended or unknown token is left alone.
		/// </summary>
		public void Logout(long token)
		{
			lock (tokens) tokens.Remove(token);
		}

		/// <summary>
		/// The data of the object with the id at the version, or nothing for a deleted or unknown id.
		/// Only the object asked for is returned, whatever the fetch depth.
		/// </summary>
		public ICollection GetObjectDataById(long token, long version, Id id, int fetch, AspectSelector aspectSelector)
		{
			StObject.Data data = State(token, version).GetData(id.GetValue());
			return data == null ? new StObject.Data[0] : new[] { data };
		}

		/// <summary>
		/// The data of each live object among the ids.
		/// </summary>
		public ICollection GetObjectDataById(long token, long version, Ids ids, int fetch, AspectSelector aspectSelector)
		{
			RepositoryState state = State(token, version);
			List<StObject.Data> result = new List<StObject.Data>();
			foreach (Id id in ids)
			{
				StObject.Data data = state.GetData(id.GetValue());
				if (data != null) result.Add(data);
			}
			return result;
		}

		/// <summary>
		/// Up to count bytes (all the rest for a negative count) of a binary primitive, from position on.
		/// </summary>
		public byte[] GetStreamBytes(long token, long transaction, Id id, long version, long position, int count)
		{
			return Slice(State(token, version).GetBytes(id), position, count);
		}

		/// <summary>
		/// Up to count characters (all the rest for a negative count) of a text, string or xml
		/// primitive, from position on.
		/// </summary>
		public char[] GetTextChars(long token, long transaction, Id id, long version, long position, int count)
		{
			return Slice(State(token, version).GetText(id).ToCharArray(), position, count);
		}

		/// <summary>
		/// The ids touched by the versions after fromVersion up to toVersion, deleted ones included.
		/// Whole versions are returned; once the result holds a version, no further one is added
		/// that would take it past maxObjects ids. fromVersion is set to the last version returned,
		/// and stays as it is when there is no new version.
		/// </summary>
		public Ids GetDifference(long token, ref long fromVersion, long toVersion, int maxObjects)
		{
			RepositoryState state = State(token, 0);
			Ids result = new Ids();
			long next = fromVersion;
			foreach (RepositoryState.VersionEntry entry in state.Versions)
			{
				long number = entry.Info.Number;
				if (number <= fromVersion) continue;
				if (number > toVersion) break;
				if (next != fromVersion && result.Count + entry.Ids.Count(id => !result.Contains(id)) > maxObjects) break;
				foreach (Id id in entry.Ids) result.Add(id);
				next = number;
			}
			fromVersion = next;
			return result;
		}

		internal SchemaData GetSchemaData(long token)
		{
			return State(token, 0).GetSchemaData();
		}

		/// <summary>
		/// Ends all security tokens and the connection's publication.
		/// </summary>
		internal void Close()
		{
			lock (tokens) tokens.Clear();
			RemotingServices.Disconnect(this);
		}

		private RepositoryState State(long token, long version)
		{
			lock (tokens)
				if (!tokens.Contains(token)) throw new SecurityException("Security token " + token + " is not logged on.");
			return repository.At(version);
		}

		private static T[] Slice<T>(T[] content, long position, int count)
		{
			long start = Math.Max(0, Math.Min(position, content.Length));
			long length = count < 0 ? content.Length - start : Math.Min(count, content.Length - start);
			T[] slice = new T[length];
			Array.Copy(content, start, slice, 0, length);
			return slice;
		}
	}
}

namespace SCHEMA.ST4.Server.Host
{
	/// <summary>
	/// How the application server runs: Remote publishes its connections for remoting.
	/// </summary>
	public enum ServerMode
	{
		Remote,
	}

	/// <summary>
	/// Runs the application server in this process and hands out connections to it.
	/// </summary>
	public static class RemotingServer
	{
		private static readonly List<Connection> connections = new List<Connection>();
		private static bool started;

		/// <summary>
		/// Starts the server; the repository file is read now, so a missing or bad file shows here.
		/// </summary>
		public static void Start(ServerMode mode)
		{
			lock (connections)
			{
				_ = Repository.Open().Current;
				started = true;
			}
		}

		/// <summary>
		/// Stops the server and closes the connections it handed out.
		/// </summary>
		public static void Stop()
		{
			lock (connections)
			{
				started = false;
				foreach (Connection connection in connections) connection.Close();
				connections.Clear();
			}
		}

		public static IConnection CreateConnection()
		{
			lock (connections)
			{
				if (!started) throw new InvalidOperationException("The remoting server is not started.");
				Connection connection = new RepositoryConnection();
				connections.Add(connection);
				return connection;
			}
		}
	}

	/// <summary>
	/// The connection class to configure (assembly "ST4.Stubs", class
	/// "SCHEMA.ST4.Server.Host.RepositoryConnection"): a connection to the configured repository file.
	/// </summary>
	public class RepositoryConnection : Connection
	{
		public RepositoryConnection() { }
	}
}
