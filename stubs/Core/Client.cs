// Stand-in for the application server's client side (SCHEMA.ST4.Core.Client, SCHEMA.ST4.Core):
// sessions on a connection, the evaluation context that binds a session to a thread, and the
// object cache a session can read through.
using System;
using System.Collections.Generic;
using SCHEMA.ST4.Core.Client;
using SCHEMA.ST4.Core.Exceptions;
using SCHEMA.ST4.Core.Server;
using SCHEMA.ST4.Core.Views;

namespace SCHEMA.ST4.Core.Client
{
	/// <summary>
	/// A client-side cache of object data that a session reads through.
	/// </summary>
	public interface IObjectCache
	{
		StObject.Data GetObjectDataById(Id id, long version);
		StObject.Data GetObjectDataById(Id id, long version, string viewName);
		ViewObject.Data GetObjectDataById(Id id, long versionNumber, string viewName, params string[] linkedNodesNames);
		IList<ViewObject.Data> GetObjectDataById(Ids ids, long versionNumber, string viewName, params string[] linkedNodesNames);
		byte[] GetStreamBytes(Id id, long versionNumber, long position, int count);
		char[] GetTextChars(Id id, long versionNumber, long position, int count);
		void Invalidate(Ids ids);
		ViewPackage GetViewPackageForId(long transactionToken, Id id, long version, string viewName, params string[] linkedNodesNames);
		ViewPackage GetViewPackageForId(long transactionToken, Id id, long version, ViewPackage viewPackage, string viewName, params string[] linkedNodesNames);
	}

	/// <summary>
	/// A user's session on the application server. Sessions use the connection last given to
	/// InitConnection; a session that logs on is bound to the calling thread, and other threads bind
	/// themselves with InitThread.
	/// </summary>
	public class Session : IDisposable
	{
		private static IConnection initialConnection;

		private readonly IConnection connection;
		private readonly EvaluationContext context;
		private readonly Schema schema;
		private long securityToken;

		public static void InitConnection(IConnection connection)
		{
			initialConnection = connection;
		}

		public Session()
		{
			if (initialConnection == null) throw new InvalidOperationException("Session.InitConnection has not been called.");
			connection = initialConnection;
			context = new EvaluationContext(this);
			schema = new Schema(this);
		}

		public IConnection Connection { get { return connection; } }

		public long SecurityToken { get { return securityToken; } }

		public Schema Schema { get { return schema; } }

		/// <summary>
		/// The cache that objects are read through; null to read from the connection.
		/// </summary>
		public IObjectCache ObjectCache { get; set; }

		internal EvaluationContext Context { get { return context; } }

		/// <summary>
		/// Logs on with the repository's account; false for a wrong user or password.
		/// </summary>
		public bool Logon(string user, string password)
		{
			Server.Connection server = connection as Server.Connection;
			if (server == null) throw new NotSupportedException("Logging on needs a " + typeof(Server.Connection).FullName + ".");
			long token = server.Logon(user, password);
			if (token == 0) return false;
			securityToken = token;
			InitThread();
			return true;
		}

		/// <summary>
		/// Ends the session's security token and releases the calling thread if it is bound to this
		/// session.
		/// </summary>
		public void Logout()
		{
			long token = securityToken;
			securityToken = 0;
			EvaluationContext.Unbind(context);
			if (token != 0) connection.Logout(token);
		}

		public void Dispose()
		{
			Logout();
		}

		/// <summary>
		/// Binds the calling thread to this session.
		/// </summary>
		public void InitThread()
		{
			EvaluationContext.Bind(context);
		}

		/// <summary>
		/// Releases the calling thread from its session.
		/// </summary>
		public void UninitThread()
		{
			EvaluationContext.Unbind(null);
		}
	}
}

namespace SCHEMA.ST4.Core
{
	/// <summary>
	/// The session a thread works in, with the aspect it reads content in.
	/// </summary>
	public sealed class EvaluationContext
	{
		[ThreadStatic]
		private static EvaluationContext current;

		private readonly Session session;
		private readonly AspectSelector aspectSelector = new AspectSelector();

		internal EvaluationContext(Session session) { this.session = session; }

		public static bool IsThreadInitialized { get { return current != null; } }

		/// <summary>
		/// The calling thread's context; throws UninitThreadException for a thread bound to no
		/// session.
		/// </summary>
		public static EvaluationContext CurrentContext
		{
			get
			{
				if (current == null) throw new UninitThreadException();
				return current;
			}
		}

		public Session Session { get { return session; } }

		public AspectSelector AspectSelector { get { return aspectSelector; } }

		internal static void Bind(EvaluationContext context) { current = context; }

		/// <summary>
		/// Releases the calling thread; when a context is given, only if the thread is bound to it.
		/// </summary>
		internal static void Unbind(EvaluationContext context)
		{
			if (context == null || current == context) current = null;
		}
	}

	/// <summary>
	/// Selects the aspect (such as the language) content is read in. The repository holds content
	/// in a single aspect, so the selector carries no settings.
	/// </summary>
	[Serializable]
	public sealed class AspectSelector
	{
	}
}
