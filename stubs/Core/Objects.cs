// Stand-in for the application server's object model (SCHEMA.ST4.Core): nodes, links, classes,
// data values and their users, built from object data and navigated lazily through ObjectStore.
using System;
using System.Collections;
using SCHEMA.ST4.Core.Client;
using SCHEMA.ST4.Core.Exceptions;
using SCHEMA.ST4.Core.Server;

namespace SCHEMA.ST4.Core
{
	/// <summary>
	/// Any repository object. It holds the data it was built from and the session it was read
	/// through; the objects it refers to are read when asked for.
	/// </summary>
	public abstract class StObject
	{
		/// <summary>
		/// The serializable state of an object, as the connection hands it out.
		/// </summary>
		[Serializable]
		public class Data
		{
			private readonly Id id;

			protected internal Data(Id id) { this.id = id; }

			public Id Id { get { return id; } }
		}

		internal Data data;
		internal Session session;

		public Id Id { get { return data.Id; } }

		internal static StObject Create(Data data, Session session)
		{
			StObject obj = (StObject)Activator.CreateInstance(data.Id.OwnerType, true);
			obj.data = data;
			obj.session = session;
			return obj;
		}

		internal T Resolve<T>(Id id) where T : StObject
		{
			return id == null ? null : (T)ObjectStore.GetObjectById(id, session);
		}

		internal T[] ResolveAll<T>(Id[] ids) where T : StObject
		{
			T[] result = new T[ids.Length];
			for (int i = 0; i < ids.Length; i++) result[i] = Resolve<T>(ids[i]);
			return result;
		}

		public override bool Equals(object obj)
		{
			StObject other = obj as StObject;
			return other != null && other.Id == Id;
		}

		public override int GetHashCode() { return Id.GetHashCode(); }

		public override string ToString() { return GetType().Name + " " + Id; }
	}

	/// <summary>
	/// An object with versions.
	/// </summary>
	public abstract class VersionedObject : StObject
	{
		internal VersionedData Versions { get { return (VersionedData)data; } }

		public VersionInfo CreationVersion { get { return Versions.Created; } }

		/// <summary>
		/// The last version that created or changed the object.
		/// </summary>
		public VersionInfo ModificationVersion { get { return Versions.Modified; } }

		private ReadVersionInfo ReadVersion { get { return new ReadVersionInfo(Versions.Modified, Versions.ContentModified); } }

		/// <summary>
		/// The versions an object was read with. The index server reads both fields by name:
		/// modificationVersion is the last version that changed the object, modificationVersionOrig
		/// the last one that changed its own content (a change that set the same content again
		/// leaves it behind).
		/// </summary>
		private sealed class ReadVersionInfo
		{
			internal readonly VersionInfo modificationVersion;
			internal readonly VersionInfo modificationVersionOrig;

			internal ReadVersionInfo(VersionInfo modificationVersion, VersionInfo modificationVersionOrig)
			{
				this.modificationVersion = modificationVersion;
				this.modificationVersionOrig = modificationVersionOrig;
			}
		}
	}

	/// <summary>
	/// A node or link: an object that holds data values.
	/// </summary>
	public abstract class DataStorage : VersionedObject
	{
		/// <summary>
		/// The values the object owns, followed by the shared values it uses.
		/// </summary>
		public DataValue[] DataValues { get { return ResolveAll<DataValue>(((StorageData)data).DataValues); } }
	}

	/// <summary>
	/// A node of the content tree.
	/// </summary>
	public class Node : DataStorage
	{
		internal Node() { }

		private NodeData NodeData { get { return (NodeData)data; } }

		public NodeClass Class { get { return Resolve<NodeClass>(NodeData.Class); } }

		/// <summary>
		/// The parent link leading to this node; null for a root node.
		/// </summary>
		public Link ParentLink { get { return Resolve<Link>(NodeData.ParentLink); } }

		/// <summary>
		/// The parent links from this node to its children.
		/// </summary>
		public Link[] ChildrenLinks { get { return ResolveAll<Link>(NodeData.ChildrenLinks); } }

		/// <summary>
		/// The reference links whose source is this node.
		/// </summary>
		public Link[] OutgoingLinks { get { return ResolveAll<Link>(NodeData.OutgoingLinks); } }
	}

	/// <summary>
	/// A link between two nodes: a parent link (tree edge) or a reference link.
	/// </summary>
	public class Link : DataStorage
	{
		internal Link() { }

		private LinkData LinkData { get { return (LinkData)data; } }

		public LinkClass Class { get { return Resolve<LinkClass>(LinkData.Class); } }

		public Node Source { get { return Resolve<Node>(LinkData.Source); } }

		public Node Target { get { return Resolve<Node>(LinkData.Target); } }

		public bool IsParentLink { get { return LinkData.IsParent; } }

		public LinkClassPrimitive LinkClassPrimitive { get { return new LinkClassPrimitive(Class); } }
	}

	/// <summary>
	/// The link class a link carries.
	/// </summary>
	public sealed class LinkClassPrimitive
	{
		private readonly LinkClass linkClass;

		internal LinkClassPrimitive(LinkClass linkClass) { this.linkClass = linkClass; }

		public LinkClass LinkClass { get { return linkClass; } }
	}

	/// <summary>
	/// The class of a node.
	/// </summary>
	public class NodeClass : StObject
	{
		internal NodeClass() { }

		public string Name { get { return ((ClassData)data).Name; } }
	}

	/// <summary>
	/// The class of a link.
	/// </summary>
	public class LinkClass : StObject
	{
		internal LinkClass() { }

		public string Name { get { return ((ClassData)data).Name; } }
	}

	/// <summary>
	/// The class of a data value; its condition tells the kind of value it holds.
	/// </summary>
	public abstract class DataClass : StObject
	{
		public string Name { get { return ((ClassData)data).Name; } }

		/// <summary>
		/// The kind of value: String, Text, Binary, Int32, Double, Decimal, DateTime, Xml, History,
		/// Dictionary or Selection.
		/// </summary>
		public string Kind { get { return ((ClassData)data).Kind; } }

		public ValueCondition Condition { get { return ValueCondition.ForKind(Kind); } }
	}

	/// <summary>
	/// A data class of the repository.
	/// </summary>
	public sealed class StandardDataClass : DataClass
	{
		private StandardDataClass() { }
	}

	/// <summary>
	/// A data value: content of a data class, held by a node or link, or by a history, dictionary or
	/// selection primitive; its content is in its value primitives.
	/// </summary>
	public abstract class DataValue : VersionedObject
	{
		private ValueData ValueData { get { return (ValueData)data; } }

		public DataClass Class { get { return Resolve<DataClass>(ValueData.Class); } }

		/// <summary>
		/// The node or link that owns the value, or the value primitive that holds it.
		/// </summary>
		public StObject Owner { get { return Resolve<StObject>(ValueData.Owner); } }

		/// <summary>
		/// The key of a value held by a dictionary primitive; null otherwise.
		/// </summary>
		public string Key { get { return ValueData.Key; } }

		public ValuePrimitive[] ValuePrimitives { get { return ResolveAll<ValuePrimitive>(ValueData.Primitives); } }

		/// <summary>
		/// The nodes and links using the value: its owner and those it is shared with.
		/// </summary>
		public DataStorage[] Users { get { return ResolveAll<DataStorage>(ValueData.Users); } }

		/// <summary>
		/// True once the repository no longer holds the value.
		/// </summary>
		public bool IsDeleted { get { return ObjectStore.Fetch(Id, session) == null; } }
	}

	/// <summary>
	/// A data value owned by a node or link.
	/// </summary>
	public sealed class StorageDataValue : DataValue
	{
		private StorageDataValue() { }
	}

	/// <summary>
	/// A data value held by a history, dictionary or selection primitive.
	/// </summary>
	public sealed class NestedDataValue : DataValue
	{
		private NestedDataValue() { }
	}

	/// <summary>
	/// A piece of a data value's content.
	/// </summary>
	public abstract class ValuePrimitive : VersionedObject
	{
		internal PrimitiveData PrimitiveData { get { return (PrimitiveData)data; } }

		public DataValue Owner { get { return Resolve<DataValue>(PrimitiveData.Owner); } }
	}

	/// <summary>
	/// The nodes and links a data value is shared with.
	/// </summary>
	public abstract class DataValueUsers : StObject
	{
		private UsersData UsersData { get { return (UsersData)data; } }

		/// <summary>
		/// The shared data value.
		/// </summary>
		public DataValue Owner { get { return Resolve<DataValue>(UsersData.Owner); } }

		/// <summary>
		/// The nodes and links using the value besides its owner.
		/// </summary>
		public DataStorage[] Users { get { return ResolveAll<DataStorage>(UsersData.Users); } }
	}

	/// <summary>
	/// The users of a shared data value.
	/// </summary>
	public sealed class SharedDataValueUsers : DataValueUsers
	{
		private SharedDataValueUsers() { }
	}

	/// <summary>
	/// The repository's entry points, read through a session: the root node and the classes.
	/// </summary>
	public class Schema
	{
		private readonly Session session;

		internal Schema(Session session) { this.session = session; }

		internal Session Session { get { return session; } }

		private SchemaData Read()
		{
			Connection connection = session.Connection as Connection;
			if (connection == null) throw new NotSupportedException("The session's connection does not serve a schema.");
			return connection.GetSchemaData(session.SecurityToken);
		}

		/// <summary>
		/// The node without parent link that was created first; null for an empty repository.
		/// </summary>
		public Node RootNode
		{
			get
			{
				SchemaData schema = Read();
				return schema.RootNode == null ? null : (Node)ObjectStore.GetObjectById(schema.RootNode, session);
			}
		}

		public NodeClass[] NodeClasses { get { return Resolve<NodeClass>(Read().NodeClasses); } }

		public LinkClass[] LinkClasses { get { return Resolve<LinkClass>(Read().LinkClasses); } }

		public DataClass[] DataClasses { get { return Resolve<DataClass>(Read().DataClasses); } }

		private T[] Resolve<T>(Id[] ids) where T : StObject
		{
			return Array.ConvertAll(ids, id => (T)ObjectStore.GetObjectById(id, session));
		}
	}

	/// <summary>
	/// Reads repository objects by id through the current thread's session: from the session's
	/// object cache when it has one, from its connection otherwise.
	/// </summary>
	public static class ObjectStore
	{
		public static StObject GetObjectById(Id id)
		{
			return GetObjectById(id, EvaluationContext.CurrentContext.Session);
		}

		internal static StObject GetObjectById(Id id, Session session)
		{
			StObject.Data data = Fetch(id, session);
			if (data == null) throw new ObjectIdNotFoundException(id);
			return StObject.Create(data, session);
		}

		/// <summary>
		/// The current data of an object, or null when the repository does not hold it.
		/// </summary>
		internal static StObject.Data Fetch(Id id, Session session)
		{
			if (session.ObjectCache != null) return session.ObjectCache.GetObjectDataById(id, 0);
			ICollection result = session.Connection.GetObjectDataById(session.SecurityToken, 0, id, 0, session.Context.AspectSelector);
			foreach (StObject.Data data in result)
				if (data.Id == id) return data;
			return null;
		}

		internal static byte[] ReadBytes(Id id, int count, Session session)
		{
			if (session.ObjectCache != null) return session.ObjectCache.GetStreamBytes(id, 0, 0, count);
			return session.Connection.GetStreamBytes(session.SecurityToken, 0, id, 0, 0, count);
		}

		internal static char[] ReadChars(Id id, int count, Session session)
		{
			if (session.ObjectCache != null) return session.ObjectCache.GetTextChars(id, 0, 0, count);
			return session.Connection.GetTextChars(session.SecurityToken, 0, id, 0, 0, count);
		}
	}
}
