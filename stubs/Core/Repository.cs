// Stand-in for the application server's content store (SCHEMA.ST4.Core.Server): the repository
// file, read again whenever it changes.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace SCHEMA.ST4.Core.Server
{
	/// <summary>
	/// The repository file. Its path is the application setting "repositoryFile" (default
	/// "repository.xml", relative to the current directory); it is read again on the first call
	/// after its last-write time or length changed. A file that cannot be read leaves the last
	/// good content in place.
	/// <code><![CDATA[
	/// <repository user="admin" password="secret">
	///   <linkClass id="1" name="chapter"/>
	///   <nodeClass id="2" name="folder"/>
	///   <dataClass id="3" name="title" kind="String"/>
	///   <version number="1" time="2024-05-01T10:00:00Z" initiator="admin">
	///     <node id="10" class="2"/>
	///     <node id="11"/>
	///     <link id="20" class="1" source="10" target="11" parent="true"/>
	///     <value id="30" class="3" owner="11"><string id="31">Hello</string></value>
	///   </version>
	///   <version number="2" time="2024-05-02T10:00:00Z" initiator="editor">
	///     <string id="31">Hello again</string>
	///     <delete id="11"/>
	///   </version>
	/// </repository>
	/// ]]></code>
	/// <list type="bullet">
	/// <item>Classes: linkClass and nodeClass (name), dataClass (name, kind: String, Text, Binary,
	/// Int32, Double, Decimal, DateTime, Xml, History, Dictionary or Selection). At the top they
	/// hold from the start; inside a version they are created or changed by it. Node class 0
	/// ("Node") always exists and is the class of a node without class attribute.</item>
	/// <item>Versions: number (from 1, increasing), time (xs:dateTime), initiator. Each element in
	/// a version names an object by id: the first element with an id creates the object, a later
	/// one changes it; attributes it gives replace the old ones, others stay; the content of a leaf
	/// primitive or users element is always replaced.</item>
	/// <item>node: class. link: class, source, target, parent ("true" for the tree link that
	/// makes source the target's parent; giving it a new source moves the node). The root node is
	/// the first created node without parent link.</item>
	/// <item>value: class, owner (node or link, or a history, dictionary or selection primitive),
	/// key (needed in a dictionary). Primitives and users elements nested in a value, and values
	/// nested in a history, dictionary or selection, take the enclosing object as owner; directly
	/// in a version they name it with owner="id".</item>
	/// <item>Leaf primitives: string, text, xml (inner XML), binary (base64), int32, double,
	/// decimal, dateTime (XML Schema formats). Containers: history (its values, the last created
	/// is the latest), dictionary (values with key), selection (the selected values).</item>
	/// <item>users: every value has a users object, whose id is minus the value's id, listing the
	/// nodes and links that share the value besides its owner. A users element, nested in the value
	/// or directly in a version with owner="id", sets that list as its content (for example
	/// &lt;users&gt;12 14&lt;/users&gt;; empty for none).</item>
	/// <item>delete id: deletes an object and what it holds: a node its links, values and (through
	/// parent links) its subtree; a parent link the node it leads to; a link or value its values,
	/// primitives and users; a container its values. Deleted nodes and links leave users lists.</item>
	/// </list>
	/// </summary>
	internal sealed class Repository
	{
		private static readonly Dictionary<string, Repository> repositories = new Dictionary<string, Repository>(StringComparer.Ordinal);
		private static Repository last;

		private readonly object sync = new object();
		private readonly string fileName;
		private readonly Dictionary<long, RepositoryState> past = new Dictionary<long, RepositoryState>();
		private DateTime stamp;
		private long length = -1;
		private XmlDocument document;
		private RepositoryState current;
		private Exception error;

		private Repository(string fileName) { this.fileName = fileName; }

		/// <summary>
		/// The repository of the configured file.
		/// </summary>
		internal static Repository Open()
		{
			string setting = ConfigurationManager.AppSettings["repositoryFile"];
			string fileName = System.IO.Path.GetFullPath(string.IsNullOrEmpty(setting) ? "repository.xml" : setting);
			lock (repositories)
			{
				Repository repository;
				if (!repositories.TryGetValue(fileName, out repository)) repositories.Add(fileName, repository = new Repository(fileName));
				last = repository;
				return repository;
			}
		}

		/// <summary>
		/// The type of the object with the id in the repository opened last (or the configured one);
		/// StObject when no repository can be read or the id is unknown.
		/// </summary>
		internal static Type TypeOf(long id)
		{
			try
			{
				return (last ?? Open()).Current.TypeOf(id) ?? typeof(StObject);
			}
			catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is ConfigurationErrorsException || ex is UnauthorizedAccessException)
			{
				return typeof(StObject);
			}
		}

		/// <summary>
		/// The content after all versions.
		/// </summary>
		internal RepositoryState Current
		{
			get
			{
				lock (sync)
				{
					Refresh();
					return current;
				}
			}
		}

		/// <summary>
		/// The content after the versions up to the number given; 0 for all of them.
		/// </summary>
		internal RepositoryState At(long version)
		{
			lock (sync)
			{
				Refresh();
				if (version <= 0 || version >= current.LastVersion) return current;
				RepositoryState state;
				if (!past.TryGetValue(version, out state)) past.Add(version, state = RepositoryState.Replay(document, version));
				return state;
			}
		}

		private void Refresh()
		{
			FileInfo file = new FileInfo(fileName);
			if (!file.Exists)
			{
				if (current == null) throw new FileNotFoundException("Repository file not found: " + fileName, fileName);
				return;
			}
			if (file.LastWriteTimeUtc != stamp || file.Length != length)
			{
				stamp = file.LastWriteTimeUtc;
				length = file.Length;
				try
				{
					XmlDocument loaded = new XmlDocument();
					using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
						loaded.Load(stream);
					current = RepositoryState.Replay(loaded, 0);
					document = loaded;
					past.Clear();
					error = null;
				}
				catch (IOException ex)
				{
					// The file is being written: read it on the next call.
					stamp = default(DateTime);
					error = ex;
				}
				catch (XmlException ex)
				{
					error = new InvalidDataException(fileName + ": " + ex.Message, ex);
				}
				catch (InvalidDataException ex)
				{
					error = new InvalidDataException(fileName + ": " + ex.Message, ex);
				}
				if (error != null && current != null) Trace.WriteLine("Repository file not read again, the last content stays: " + error.Message);
			}
			if (current == null) throw error;
		}
	}
}
