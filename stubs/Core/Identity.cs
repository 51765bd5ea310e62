// Stand-in for the application server's identity and version types (SCHEMA.ST4.Core): object ids
// that carry the type of their owner, id sets and version records.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using SCHEMA.ST4.Core.Server;

namespace SCHEMA.ST4.Core
{
	/// <summary>
	/// The id of a repository object: a number together with the type of the object it names.
	/// Two ids are equal when their numbers are.
	/// </summary>
	[Serializable]
	public sealed class Id : IFormattable
	{
		private readonly long value;
		private readonly Type ownerType;

		/// <summary>
		/// An id for a number alone; its owner type is the one the loaded repository knows for that
		/// number, or StObject when it knows none.
		/// </summary>
		public Id(long value) : this(value, Repository.TypeOf(value)) { }

		public Id(long value, Type ownerType)
		{
			this.value = value;
			this.ownerType = ownerType ?? typeof(StObject);
		}

		public long GetValue() { return value; }

		public Type OwnerType { get { return ownerType; } }

		public static bool operator ==(Id a, Id b)
		{
			if (ReferenceEquals(a, b)) return true;
			if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
			return a.value == b.value;
		}

		public static bool operator !=(Id a, Id b) { return !(a == b); }

		public override bool Equals(object obj)
		{
			Id other = obj as Id;
			return other != null && other.value == value;
		}

		public override int GetHashCode() { return value.GetHashCode(); }

		public override string ToString() { return value.ToString(CultureInfo.InvariantCulture); }

		/// <summary>
		/// Any format gives the number; a composite format such as "{0:Td}" is accepted.
		/// </summary>
		public string ToString(string format, IFormatProvider formatProvider) { return ToString(); }
	}

	/// <summary>
	/// A set of ids that keeps the order in which they were added.
	/// </summary>
	[Serializable]
	public class Ids : IEnumerable
	{
		private readonly List<Id> list;
		private readonly HashSet<Id> set;

		public Ids() : this(0) { }

		public Ids(int capacity)
		{
			list = new List<Id>(capacity);
			set = new HashSet<Id>();
		}

		public int Count { get { return list.Count; } }

		/// <summary>
		/// Adds the id unless an equal one is already in the set.
		/// </summary>
		public void Add(Id id)
		{
			if (set.Add(id)) list.Add(id);
		}

		public void Remove(Id id)
		{
			if (set.Remove(id)) list.Remove(id);
		}

		public bool Contains(Id id) { return set.Contains(id); }

		public IEnumerator GetEnumerator() { return list.ToArray().GetEnumerator(); }
	}

	/// <summary>
	/// A repository version: its number, when it was made and by whom.
	/// </summary>
	[Serializable]
	public class VersionInfo
	{
		private readonly long number;
		private readonly DateTime timestamp;
		private readonly string initiator;

		public VersionInfo(long number, DateTime timestamp, string initiator)
		{
			this.number = number;
			this.timestamp = timestamp;
			this.initiator = initiator;
		}

		public long Number { get { return number; } }

		public DateTime Timestamp { get { return timestamp; } }

		public string Initiator { get { return initiator; } }

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0} ({1:u}, {2})", number, timestamp, initiator);
		}
	}

	/// <summary>
	/// Kinds of change an object can undergo.
	/// </summary>
	public enum StChangeKinds
	{
		Created,
		Modified,
		Deleted,
	}
}
