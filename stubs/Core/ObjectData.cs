// Stand-in for the application server's object data (SCHEMA.ST4.Core): the serializable state of
// each kind of object, as the connection hands it out and the client caches it.
using System;

namespace SCHEMA.ST4.Core
{
	/// <summary>
	/// Data of a node class, link class or data class.
	/// </summary>
	[Serializable]
	internal sealed class ClassData : StObject.Data
	{
		internal string Name;
		internal string Kind;

		internal ClassData(Id id) : base(id) { }
	}

	/// <summary>
	/// Data of an object that has versions: the version that created it, the last version that
	/// named it, and the last version that really changed its own content.
	/// </summary>
	[Serializable]
	internal abstract class VersionedData : StObject.Data
	{
		internal VersionInfo Created;
		internal VersionInfo Modified;
		internal VersionInfo ContentModified;

		protected VersionedData(Id id) : base(id) { }
	}

	/// <summary>
	/// Data of a node or link: the values it owns or uses.
	/// </summary>
	[Serializable]
	internal abstract class StorageData : VersionedData
	{
		internal Id[] DataValues;

		protected StorageData(Id id) : base(id) { }
	}

	[Serializable]
	internal sealed class NodeData : StorageData
	{
		internal Id Class;
		internal Id ParentLink;
		internal Id[] ChildrenLinks;
		internal Id[] OutgoingLinks;

		internal NodeData(Id id) : base(id) { }
	}

	[Serializable]
	internal sealed class LinkData : StorageData
	{
		internal Id Class;
		internal Id Source;
		internal Id Target;
		internal bool IsParent;

		internal LinkData(Id id) : base(id) { }
	}

	[Serializable]
	internal sealed class ValueData : VersionedData
	{
		internal Id Class;
		internal Id Owner;
		internal string Key;
		internal Id[] Primitives;
		internal Id[] Users;

		internal ValueData(Id id) : base(id) { }
	}

	/// <summary>
	/// Data of a value primitive: a leaf carries its value (binary and text carry only their
	/// length; their content is read in slices), a container the values it holds.
	/// </summary>
	[Serializable]
	internal sealed class PrimitiveData : VersionedData
	{
		internal Id Owner;
		internal object Value;
		internal long Length;
		internal Id[] Values;
		internal string[] Keys;

		internal PrimitiveData(Id id) : base(id) { }
	}

	[Serializable]
	internal sealed class UsersData : StObject.Data
	{
		internal Id Owner;
		internal Id[] Users;

		internal UsersData(Id id) : base(id) { }
	}

	/// <summary>
	/// The schema's entry points: the root node and the classes.
	/// </summary>
	[Serializable]
	internal sealed class SchemaData
	{
		internal Id RootNode;
		internal Id[] NodeClasses;
		internal Id[] LinkClasses;
		internal Id[] DataClasses;
	}
}
