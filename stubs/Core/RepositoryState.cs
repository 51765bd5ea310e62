// Stand-in for the application server's content store (SCHEMA.ST4.Core.Server): replays the
// versions of a repository file and answers with the data of the objects it then holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using SCHEMA.ST4.Core.Data;
using SCHEMA.ST4.Core.Exceptions;

namespace SCHEMA.ST4.Core.Server
{
	/// <summary>
	/// The repository after its versions up to a number: the live objects, the type of every id it
	/// held, and the ids each version touched. See Repository for the file format.
	/// </summary>
	internal sealed class RepositoryState
	{
		/// <summary>
		/// A version and the ids whose data it changed, created or deleted.
		/// </summary>
		internal sealed class VersionEntry
		{
			internal readonly VersionInfo Info;
			internal readonly Id[] Ids;

			internal VersionEntry(VersionInfo info, Id[] ids)
			{
				Info = info;
				Ids = ids;
			}
		}

		/// <summary>
		/// An object as the file gives it: its element name, attributes and content.
		/// </summary>
		private sealed class Record
		{
			internal readonly long Id;
			internal readonly string Kind;
			internal readonly long Sequence;
			internal readonly SortedDictionary<string, string> Attributes = new SortedDictionary<string, string>(StringComparer.Ordinal);
			internal string Content;
			internal object Value;
			internal VersionInfo Created, Modified, ContentModified;

			internal Record(long id, string kind, long sequence)
			{
				Id = id;
				Kind = kind;
				Sequence = sequence;
			}

			internal string this[string name]
			{
				get
				{
					string value;
					return Attributes.TryGetValue(name, out value) ? value : null;
				}
			}

			internal long Reference(string name) { return XmlConvert.ToInt64(this[name]); }

			internal bool IsParentLink { get { return Kind == "link" && this["parent"] != null && XmlConvert.ToBoolean(this["parent"]); } }

			internal long[] UserIds { get { return (long[])Value; } }

			internal string Signature()
			{
				return string.Join("\n", Attributes.Select(a => a.Key + "=" + a.Value)) + "\n\n" + Content;
			}
		}

		private static readonly Dictionary<string, Type> kinds = new Dictionary<string, Type>
		{
			{ "linkClass", typeof(LinkClass) }, { "nodeClass", typeof(NodeClass) }, { "dataClass", typeof(StandardDataClass) },
			{ "node", typeof(Node) }, { "link", typeof(Link) }, { "value", typeof(StorageDataValue) }, { "users", typeof(SharedDataValueUsers) },
			{ "string", typeof(StringValuePrimitive) }, { "text", typeof(TextValuePrimitive) }, { "binary", typeof(StreamValuePrimitive) },
			{ "int32", typeof(Int32ValuePrimitive) }, { "double", typeof(DoubleValuePrimitive) }, { "decimal", typeof(DecimalValuePrimitive) },
			{ "dateTime", typeof(DateTimeValuePrimitive) }, { "xml", typeof(XmlValuePrimitive) },
			{ "history", typeof(HistoryValuePrimitive) }, { "dictionary", typeof(DictionaryValuePrimitive) }, { "selection", typeof(SelectionValuePrimitive) },
		};

		private static readonly string[] classKinds = { "linkClass", "nodeClass", "dataClass" };
		private static readonly string[] containerKinds = { "history", "dictionary", "selection" };
		private static readonly string[] leafKinds = { "string", "text", "binary", "int32", "double", "decimal", "dateTime", "xml" };

		private readonly Dictionary<long, Record> live = new Dictionary<long, Record>();
		private readonly Dictionary<long, Type> deletedTypes = new Dictionary<long, Type>();
		private readonly Dictionary<long, long> parentOf = new Dictionary<long, long>();
		private readonly List<VersionEntry> versions = new List<VersionEntry>();
		private long sequence;

		private VersionInfo version;
		private List<long> touched;
		private HashSet<long> touchedSet;

		private readonly Dictionary<long, List<Record>> linksFrom = new Dictionary<long, List<Record>>();
		private readonly Dictionary<long, List<Record>> owned = new Dictionary<long, List<Record>>();
		private readonly Dictionary<long, List<Record>> sharedWith = new Dictionary<long, List<Record>>();

		internal string User { get; private set; }

		internal string Password { get; private set; }

		internal IList<VersionEntry> Versions { get { return versions; } }

		internal long LastVersion { get { return versions.Count == 0 ? 0 : versions[versions.Count - 1].Info.Number; } }

		/// <summary>
		/// Replays the file's versions up to the number given (all of them for 0).
		/// </summary>
		internal static RepositoryState Replay(XmlDocument document, long upTo)
		{
			XmlElement root = document.DocumentElement;
			if (root == null || root.Name != "repository") throw new InvalidDataException("The root element must be <repository>.");
			RepositoryState state = new RepositoryState();
			state.User = Required(root, "user");
			state.Password = Required(root, "password");
			Record defaultClass = new Record(0, "nodeClass", 0);
			defaultClass.Attributes["name"] = "Node";
			state.live.Add(0, defaultClass);
			long last = 0;
			foreach (XmlElement e in root.ChildNodes.OfType<XmlElement>())
			{
				if (e.Name != "version")
				{
					state.Apply(e, 0);
					continue;
				}
				long number = Long(e, "number");
				if (number <= last) throw Fail(e, "version numbers must start at 1 and increase");
				if (upTo > 0 && number > upTo) break;
				last = number;
				state.ApplyVersion(e, number);
			}
			state.Index();
			return state;
		}

		private void ApplyVersion(XmlElement e, long number)
		{
			DateTime time;
			try { time = XmlConvert.ToDateTime(Required(e, "time"), XmlDateTimeSerializationMode.RoundtripKind); }
			catch (FormatException ex) { throw Fail(e, ex.Message); }
			version = new VersionInfo(number, time, Required(e, "initiator"));
			touched = new List<long>();
			touchedSet = new HashSet<long>();
			foreach (XmlElement child in e.ChildNodes.OfType<XmlElement>())
				Apply(child, 0);
			versions.Add(new VersionEntry(version, touched.Select(IdOf).ToArray()));
			version = null;
			touched = null;
			touchedSet = null;
		}

		/// <summary>
		/// Creates or changes the object an element names, and the objects nested in it.
		/// </summary>
		private void Apply(XmlElement e, long owner)
		{
			if (e.Name == "delete")
			{
				if (version == null || owner != 0) throw Fail(e, "<delete> belongs directly in a <version>");
				long deleted = Long(e, "id");
				if (deleted < 0) throw Fail(e, "users go with their value");
				Delete(deleted, e);
				return;
			}
			if (!kinds.ContainsKey(e.Name)) throw Fail(e, "unknown element");
			if (version == null && !classKinds.Contains(e.Name)) throw Fail(e, "only classes may stand outside a <version>");
			long id = e.Name == "users" ? -(owner != 0 ? owner : Long(e, "owner")) : Long(e, "id");
			if (id < 0 && e.Name != "users") throw Fail(e, "ids must not be negative");
			Record r;
			bool created = !live.TryGetValue(id, out r);
			if (created)
				r = new Record(id, e.Name, ++sequence) { Created = version };
			else if (r.Kind != e.Name)
				throw Fail(e, "id " + id + " belongs to a <" + r.Kind + ">");
			else
			{
				MarkReferences(r);
				if (r.IsParentLink) parentOf.Remove(r.Reference("target"));
			}
			string before = r.Signature();
			string[] allowed = AllowedAttributes(e.Name);
			foreach (XmlAttribute attribute in e.Attributes)
			{
				if (attribute.Name == "id" && e.Name != "users") continue;
				if (!allowed.Contains(attribute.Name)) throw Fail(e, "unknown attribute " + attribute.Name);
				r.Attributes[attribute.Name] = attribute.Value;
			}
			if (owner != 0)
			{
				if (!allowed.Contains("owner")) throw Fail(e, "cannot be nested here");
				r.Attributes["owner"] = XmlConvert.ToString(owner);
			}
			bool nests = e.Name == "value" || containerKinds.Contains(e.Name);
			if (!nests && e.Name != "xml" && e.SelectSingleNode("*") != null) throw Fail(e, "cannot hold elements");
			if (leafKinds.Contains(e.Name) || e.Name == "users")
			{
				r.Content = e.Name == "xml" ? e.InnerXml : e.InnerText;
				r.Value = ParseContent(e, r.Content);
				if (e.Name == "users") r.Content = string.Join(" ", r.UserIds);
			}
			live[id] = r;
			Check(r, e);
			if (version != null)
			{
				r.Modified = version;
				if (created || r.Signature() != before) r.ContentModified = version;
			}
			Mark(id);
			MarkReferences(r);
			if (e.Name == "value") AddUsers(r, created);
			if (nests)
				foreach (XmlElement child in e.ChildNodes.OfType<XmlElement>())
					Apply(child, id);
		}

		/// <summary>
		/// Every value has a users object, id -(value id), created with it and touched with it.
		/// </summary>
		private void AddUsers(Record value, bool created)
		{
			if (created)
			{
				Record users = new Record(-value.Id, "users", ++sequence) { Created = version, Modified = version, ContentModified = version };
				users.Attributes["owner"] = XmlConvert.ToString(value.Id);
				users.Content = "";
				users.Value = new long[0];
				live[users.Id] = users;
			}
			Mark(-value.Id);
		}

		private static string[] AllowedAttributes(string kind)
		{
			switch (kind)
			{
				case "linkClass":
				case "nodeClass": return new[] { "name" };
				case "dataClass": return new[] { "name", "kind" };
				case "node": return new[] { "class" };
				case "link": return new[] { "class", "source", "target", "parent" };
				case "value": return new[] { "class", "owner", "key" };
				default: return new[] { "owner" };
			}
		}

		private static object ParseContent(XmlElement e, string text)
		{
			try
			{
				switch (e.Name)
				{
					case "binary": return Convert.FromBase64String(text.Trim());
					case "int32": return XmlConvert.ToInt32(text.Trim());
					case "double": return XmlConvert.ToDouble(text.Trim());
					case "decimal": return XmlConvert.ToDecimal(text.Trim());
					case "dateTime": return XmlConvert.ToDateTime(text.Trim(), XmlDateTimeSerializationMode.RoundtripKind);
					case "users": return text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(XmlConvert.ToInt64).Distinct().ToArray();
					default: return text;
				}
			}
			catch (Exception ex) when (ex is FormatException || ex is OverflowException)
			{
				throw Fail(e, "bad content: " + ex.Message);
			}
		}

		/// <summary>
		/// Checks that an object has what its kind needs and refers to live objects of the right kinds.
		/// </summary>
		private void Check(Record r, XmlElement e)
		{
			switch (r.Kind)
			{
				case "linkClass":
				case "nodeClass":
					Require(r, e, "name");
					break;
				case "dataClass":
					Require(r, e, "name");
					string kind = Require(r, e, "kind");
					string element = char.ToLowerInvariant(kind[0]) + kind.Substring(1);
					if (!leafKinds.Contains(element) && !containerKinds.Contains(element)) throw Fail(e, "unknown kind " + kind);
					break;
				case "node":
					if (r["class"] != null) Reference(r, e, "class", "nodeClass");
					break;
				case "link":
					Reference(r, e, "class", "linkClass");
					long source = Reference(r, e, "source", "node");
					long target = Reference(r, e, "target", "node");
					try { if (r.IsParentLink) CheckParentLink(r, e, source, target); }
					catch (FormatException) { throw Fail(e, "parent must be true or false"); }
					break;
				case "value":
					Reference(r, e, "class", "dataClass");
					Record holder = live[Reference(r, e, "owner", "node", "link", "history", "dictionary", "selection")];
					if (holder.Kind == "dictionary" && r["key"] == null) throw Fail(e, "a value in a dictionary needs a key");
					break;
				case "users":
					Reference(r, e, "owner", "value");
					foreach (long user in r.UserIds)
					{
						Record storage;
						if (!live.TryGetValue(user, out storage) || (storage.Kind != "node" && storage.Kind != "link"))
							throw Fail(e, "user " + user + " is no live node or link");
					}
					break;
				default:
					Reference(r, e, "owner", "value");
					break;
			}
		}

		private void CheckParentLink(Record r, XmlElement e, long source, long target)
		{
			long other;
			if (parentOf.TryGetValue(target, out other) && other != r.Id) throw Fail(e, "node " + target + " already has parent link " + other);
			for (long node = source; ;)
			{
				if (node == target) throw Fail(e, "the parent link would close a cycle");
				long link;
				if (!parentOf.TryGetValue(node, out link)) break;
				node = live[link].Reference("source");
			}
			parentOf[target] = r.Id;
		}

		private static string Require(Record r, XmlElement e, string name)
		{
			string value = r[name];
			if (string.IsNullOrEmpty(value)) throw Fail(e, "needs " + name);
			return value;
		}

		private long Reference(Record r, XmlElement e, string name, params string[] allowedKinds)
		{
			long id;
			try { id = XmlConvert.ToInt64(Require(r, e, name)); }
			catch (Exception ex) when (ex is FormatException || ex is OverflowException) { throw Fail(e, name + " must be an id"); }
			Record target;
			if (!live.TryGetValue(id, out target) || !allowedKinds.Contains(target.Kind))
				throw Fail(e, name + " " + id + " is no live " + string.Join(" or ", allowedKinds));
			r.Attributes[name] = XmlConvert.ToString(id);
			return id;
		}

		/// <summary>
		/// Deletes an object with all it holds, and drops deleted nodes and links from users lists.
		/// </summary>
		private void Delete(long id, XmlElement e)
		{
			Record first;
			if (!live.TryGetValue(id, out first))
			{
				if (deletedTypes.ContainsKey(id)) return;
				throw Fail(e, "unknown id");
			}
			Dictionary<long, List<Record>> dependents = new Dictionary<long, List<Record>>();
			foreach (Record r in live.Values)
				foreach (long holder in Holders(r))
					Add(dependents, holder, r);
			List<Record> doomed = new List<Record> { first };
			HashSet<long> gone = new HashSet<long> { id };
			for (int i = 0; i < doomed.Count; i++)
			{
				Record r = doomed[i];
				foreach (Record d in Held(dependents, r.Id))
					if ((d.Kind != "users" || d.Reference("owner") == r.Id) && gone.Add(d.Id)) doomed.Add(d);
				if (r.IsParentLink && gone.Add(r.Reference("target"))) doomed.Add(live[r.Reference("target")]);
			}
			foreach (Record r in doomed)
			{
				Mark(r.Id);
				MarkReferences(r);
			}
			foreach (Record r in live.Values.Where(u => u.Kind == "users" && !gone.Contains(u.Id)).ToList())
			{
				long[] kept = r.UserIds.Where(user => !gone.Contains(user)).ToArray();
				if (kept.Length == r.UserIds.Length) continue;
				r.Value = kept;
				r.Content = string.Join(" ", kept);
				r.Modified = r.ContentModified = version;
				Mark(r.Id);
				MarkReferences(r);
			}
			foreach (Record r in doomed)
			{
				deletedTypes[r.Id] = TypeOf(r);
				if (r.IsParentLink) parentOf.Remove(r.Reference("target"));
			}
			foreach (Record r in doomed) live.Remove(r.Id);
		}

		/// <summary>
		/// The ids an object hangs on: a link's ends, the owner of a value, primitive or users list,
		/// and the nodes and links of a users list.
		/// </summary>
		private static IEnumerable<long> Holders(Record r)
		{
			switch (r.Kind)
			{
				case "linkClass":
				case "nodeClass":
				case "dataClass":
				case "node":
					return new long[0];
				case "link":
					return new[] { r.Reference("source"), r.Reference("target") };
				case "users":
					return new[] { r.Reference("owner") }.Concat(r.UserIds);
				default:
					return new[] { r.Reference("owner") };
			}
		}

		/// <summary>
		/// A change of an object changes the data of the objects it hangs on (their lists of links,
		/// values, primitives or users), so the version touches those too.
		/// </summary>
		private void MarkReferences(Record r)
		{
			foreach (long holder in Holders(r)) Mark(holder);
		}

		private void Mark(long id)
		{
			if (touched != null && (live.ContainsKey(id) || deletedTypes.ContainsKey(id)) && touchedSet.Add(id)) touched.Add(id);
		}

		private Type TypeOf(Record r)
		{
			Record owner;
			if (r.Kind == "value" && live.TryGetValue(r.Reference("owner"), out owner) && containerKinds.Contains(owner.Kind))
				return typeof(NestedDataValue);
			return kinds[r.Kind];
		}

		/// <summary>
		/// The type of the object with the id, deleted ones included; null for an unknown id.
		/// </summary>
		internal Type TypeOf(long id)
		{
			Record r;
			Type type;
			if (live.TryGetValue(id, out r)) return TypeOf(r);
			return deletedTypes.TryGetValue(id, out type) ? type : null;
		}

		private Id IdOf(long id) { return new Id(id, TypeOf(id)); }

		private Id[] IdsOf(IEnumerable<Record> records) { return records.Select(r => IdOf(r.Id)).ToArray(); }

		private void Index()
		{
			foreach (Record r in live.Values.OrderBy(x => x.Sequence))
			{
				if (r.Kind == "link")
					Add(linksFrom, r.Reference("source"), r);
				else if (r.Kind != "node" && !classKinds.Contains(r.Kind))
				{
					Add(owned, r.Reference("owner"), r);
					if (r.Kind == "users")
						foreach (long user in r.UserIds) Add(sharedWith, user, live[r.Reference("owner")]);
				}
			}
		}

		private static void Add(Dictionary<long, List<Record>> index, long key, Record r)
		{
			List<Record> list;
			if (!index.TryGetValue(key, out list)) index.Add(key, list = new List<Record>());
			list.Add(r);
		}

		private static List<Record> Held(Dictionary<long, List<Record>> index, long key)
		{
			List<Record> list;
			return index.TryGetValue(key, out list) ? list : new List<Record>();
		}

		/// <summary>
		/// The data of a live object; null for a deleted or unknown id.
		/// </summary>
		internal StObject.Data GetData(long id)
		{
			Record r;
			if (!live.TryGetValue(id, out r)) return null;
			Id self = IdOf(id);
			switch (r.Kind)
			{
				case "linkClass":
				case "nodeClass":
				case "dataClass":
					return new ClassData(self) { Name = r["name"], Kind = r["kind"] };
				case "node":
					List<Record> links = Held(linksFrom, id);
					long parent;
					return WithVersions(r, new NodeData(self)
					{
						Class = IdOf(r["class"] == null ? 0 : r.Reference("class")),
						ParentLink = parentOf.TryGetValue(id, out parent) ? IdOf(parent) : null,
						ChildrenLinks = IdsOf(links.Where(l => l.IsParentLink)),
						OutgoingLinks = IdsOf(links.Where(l => !l.IsParentLink)),
						DataValues = StorageValues(id),
					});
				case "link":
					return WithVersions(r, new LinkData(self)
					{
						Class = IdOf(r.Reference("class")),
						Source = IdOf(r.Reference("source")),
						Target = IdOf(r.Reference("target")),
						IsParent = r.IsParentLink,
						DataValues = StorageValues(id),
					});
				case "value":
					Record owner = live[r.Reference("owner")];
					List<Record> parts = Held(owned, id);
					List<long> users = new List<long>();
					if (owner.Kind == "node" || owner.Kind == "link") users.Add(owner.Id);
					foreach (Record list in parts.Where(p => p.Kind == "users")) users.AddRange(list.UserIds);
					return WithVersions(r, new ValueData(self)
					{
						Class = IdOf(r.Reference("class")),
						Owner = IdOf(owner.Id),
						Key = r["key"],
						Primitives = IdsOf(parts.Where(p => p.Kind != "users")),
						Users = users.Distinct().Select(IdOf).ToArray(),
					});
				case "users":
					return new UsersData(self) { Owner = IdOf(r.Reference("owner")), Users = r.UserIds.Select(IdOf).ToArray() };
				default:
					PrimitiveData data = new PrimitiveData(self) { Owner = IdOf(r.Reference("owner")) };
					if (containerKinds.Contains(r.Kind))
					{
						List<Record> values = Held(owned, id);
						data.Values = IdsOf(values);
						data.Keys = values.Select(v => v["key"]).ToArray();
					}
					else if (r.Kind == "binary")
						data.Length = ((byte[])r.Value).Length;
					else if (r.Kind == "text")
						data.Length = ((string)r.Value).Length;
					else
						data.Value = r.Value;
					return WithVersions(r, data);
			}
		}

		private Id[] StorageValues(long id)
		{
			return IdsOf(Held(owned, id).Where(v => v.Kind == "value").Concat(Held(sharedWith, id)).Distinct());
		}

		private static VersionedData WithVersions(Record r, VersionedData data)
		{
			data.Created = r.Created;
			data.Modified = r.Modified;
			data.ContentModified = r.ContentModified;
			return data;
		}

		internal SchemaData GetSchemaData()
		{
			List<Record> all = live.Values.OrderBy(r => r.Sequence).ToList();
			Record root = all.FirstOrDefault(r => r.Kind == "node" && !parentOf.ContainsKey(r.Id));
			return new SchemaData
			{
				RootNode = root == null ? null : IdOf(root.Id),
				NodeClasses = IdsOf(all.Where(r => r.Kind == "nodeClass")),
				LinkClasses = IdsOf(all.Where(r => r.Kind == "linkClass")),
				DataClasses = IdsOf(all.Where(r => r.Kind == "dataClass")),
			};
		}

		/// <summary>
		/// The content of a binary primitive.
		/// </summary>
		internal byte[] GetBytes(Id id)
		{
			Record r = Live(id);
			if (r.Kind != "binary") throw new ArgumentException("Object " + id + " is no binary primitive.");
			return (byte[])r.Value;
		}

		/// <summary>
		/// The content of a text, string or xml primitive.
		/// </summary>
		internal string GetText(Id id)
		{
			Record r = Live(id);
			if (r.Kind != "text" && r.Kind != "string" && r.Kind != "xml") throw new ArgumentException("Object " + id + " is no text primitive.");
			return (string)r.Value;
		}

		private Record Live(Id id)
		{
			Record r;
			if (!live.TryGetValue(id.GetValue(), out r)) throw new ObjectIdNotFoundException(id);
			return r;
		}

		private static string Required(XmlElement e, string name)
		{
			if (!e.HasAttribute(name)) throw Fail(e, "needs " + name);
			return e.GetAttribute(name);
		}

		private static long Long(XmlElement e, string name)
		{
			try { return XmlConvert.ToInt64(Required(e, name)); }
			catch (Exception ex) when (ex is FormatException || ex is OverflowException) { throw Fail(e, name + " must be a number"); }
		}

		private static InvalidDataException Fail(XmlElement e, string message)
		{
			XmlElement versionElement = e.ParentNode as XmlElement;
			while (versionElement != null && versionElement.Name != "version") versionElement = versionElement.ParentNode as XmlElement;
			string where = versionElement == null ? "" : "version " + versionElement.GetAttribute("number") + ", ";
			string name = e.HasAttribute("id") ? "id" : e.HasAttribute("number") ? "number" : e.HasAttribute("owner") ? "owner" : null;
			string attribute = name == null ? "" : " " + name + "=\"" + e.GetAttribute(name) + "\"";
			return new InvalidDataException(where + "<" + e.Name + attribute + ">: " + message.TrimEnd('.') + ".");
		}
	}
}
