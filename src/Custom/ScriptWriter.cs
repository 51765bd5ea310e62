using System;
using System.IO;
using System.Text;
using System.Xml;
using SCHEMA.ST4.Index.Messages;
using SCHEMA.ST4.Index.Core.ProjectExceptions;
using Siemens.Automation.ST4.Commons.Logging;

namespace SCHEMA.ST4.Index.Core.Custom
{
	/// <summary>
	/// This class implements a simple text file writing module, which
	/// can be used from the console and other utilities to create
	/// arbitrary import scripts.
	/// 
	/// The interface very simple: a filename is passed during construction
	/// to create the file. For each record, a correct write call must be
	/// issued to create the line in the script. The file is closed by
	/// calling Close().
	/// 
	/// An example use is:
	/// <code>
	/// ScriptWriter writer = new ScriptWriter("export.dump.txt");
	/// long Link, LinkClass, Location;
	/// 
	/// writer.AddLink(Link, LinkClass, Node, Location);
	/// writer.Close();
	/// </code>
	/// 
	/// It is also possible to use a using block
	/// <code>
	/// using(ScriptWriter writer = new ScriptWriter("export.dump.txt"))
	/// {
	///		long Link, LinkClass, Location;
	///		
	///		writer.AddLink(Link, LinkClass, Node, Location);
	/// }
	/// </code>
	/// </summary>
	public class ScriptWriter : IDisposable
	{
		/// <summary>
		/// Chunk size for copying a stream into base64 output; each full read is encoded as one
		/// 65536-byte block.
		/// </summary>
		public const int BufferSize = 65536;

		/// <summary>
		/// Creates a new instance of ScriptWriter
		/// Creates a file with the filename given and prepares it to
		/// accept the records of an importable script.
		/// </summary>
		/// <param name="fileName">filename for output</param>
		public ScriptWriter(string fileName)
		{
			// A null name is logged and thrown as an assertion before any file is created, so no
			// half-written script is left behind.
			if(fileName == null)
			{
				IndexCoreAssertion exc =  new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0030, new string[0]);
				Logger.Log(this.GetType(), exc);
				throw exc;
			}

			// The root "import" element stays open until Close writes its end tag; every record
			// below is written as a child of it.
			XmlWriter = new XmlTextWriter(fileName, Encoding.UTF8);
			XmlWriter.WriteStartElement("import");
			// The time uses the current culture's default format, so the text of this attribute
			// varies with machine settings.
			XmlWriter.WriteAttributeString("time", DateTime.Now.ToString());

			newLine();
		}

		/// <summary>
		/// Adds a new NodeDataClass record to the script
		/// </summary>
		/// <param name="id">ID of the NodeDataClass to add</param>
		/// <param name="name">Name of the NodeDataClass to add</param>
		/// <param name="dataType">Datatype of the NodeDataClass to add</param>
		public void AddNodeDataClass(
			long id,
			string name,
			DataTypes dataType)
		{
			XmlWriter.WriteStartElement("nodeDataClass");
			XmlWriter.WriteAttributeString("id", id.ToString());
			XmlWriter.WriteAttributeString("name", name);
			XmlWriter.WriteAttributeString("type", dataType.ToString());
			XmlWriter.WriteEndElement();

			newLine();
		}

		/// <summary>
		/// Adds a new LinkDataClass record to the script
		/// </summary>
		/// <param name="id">ID of the LinkDataClass to add</param>
		/// <param name="name">Name of the LinkDataClass to add</param>
		/// <param name="dataType">Datatype of the LinkDataClass to add</param>
		public void AddLinkDataClass(
			long id,
			string name,
			DataTypes dataType)
		{
			XmlWriter.WriteStartElement("linkDataClass");
			XmlWriter.WriteAttributeString("id", id.ToString());
			XmlWriter.WriteAttributeString("name", name);
			XmlWriter.WriteAttributeString("type", dataType.ToString());
			XmlWriter.WriteEndElement();

			newLine();
		}

		/// <summary>
		/// Adds a new LinkClass record to the script
		/// </summary>
		/// <param name="linkClassId">ID of the LinkClass to add</param>
		/// <param name="name">Name of the LinkClass to add</param>
		public void AddLinkClass(
			long linkClassId,
			string name)
		{
			XmlWriter.WriteStartElement("linkClass");
			XmlWriter.WriteAttributeString("id", linkClassId.ToString());
			XmlWriter.WriteAttributeString("name", name);
			XmlWriter.WriteEndElement();

			newLine();
		}

		/// <summary>
		/// Adds a new Link record to the script
		/// </summary>
		/// <param name="id">ID of the Link to add</param>
		/// <param name="linkClass">LinkClass ID of the Link to add</param>
		/// <param name="source">Source Node ID of the Link to add</param>
		/// <param name="target">Target Node ID of the Link to add</param>
		public void AddLink(
			long id,
			long linkClass,
			long source,
			long target)
		{
			XmlWriter.WriteStartElement("addLink");
			XmlWriter.WriteAttributeString("id", id.ToString());
			XmlWriter.WriteAttributeString("linkClass", linkClass.ToString());
			XmlWriter.WriteAttributeString("source", source.ToString());
			XmlWriter.WriteAttributeString("target", target.ToString());
			XmlWriter.WriteEndElement();

			newLine();
		}

		/// <summary>
		/// Adds a new deleteLink record to the script
		/// </summary>
		/// <param name="id">ID of the Link to be deleted</param>
		public void DeleteLink(
			long id)
		{
			XmlWriter.WriteStartElement("deleteLink");
			XmlWriter.WriteAttributeString("id", id.ToString());
			XmlWriter.WriteEndElement();

			newLine();
		}

		/// <summary>
		/// Adds a new deleteDataValue record to the script
		/// </summary>
		/// <param name="id">ID of the DataValue to be deleted</param>
		public void DeleteDataValue(
			long id)
		{
			XmlWriter.WriteStartElement("deleteDataValue");
			XmlWriter.WriteAttributeString("id", id.ToString());
			XmlWriter.WriteEndElement();

			newLine();
		}

		/// <summary>
		/// Adds a new deleteValuePrimitive record to the script
		/// </summary>
		/// <param name="id">ID of the ValuePrimitive to be deleted</param>
		public void DeleteValuePrimitive(
			long id)
		{
			XmlWriter.WriteStartElement("deleteValuePrimitive");
			XmlWriter.WriteAttributeString("id", id.ToString());
			XmlWriter.WriteEndElement();

			newLine();
		}

		/// <summary>
		/// Adds a new deleteNodeDataValueRelation record to the script
		/// </summary>
		/// <param name="node">Node of the Relation to be deleted</param>
		/// <param name="dataValue">DataValue of the Relation to be deleted</param>
		public void DeleteNodeDataValueRelation(
			long node,
			long dataValue)
		{
			XmlWriter.WriteStartElement("deleteNodeDataValueRelation");
			XmlWriter.WriteAttributeString("node", node.ToString());
			XmlWriter.WriteAttributeString("dataValue", dataValue.ToString());
			XmlWriter.WriteEndElement();

			newLine();
		}

		/// <summary>
		/// Adds a new deleteDataValueValuePrimitiveRelation record to the script
		/// </summary>
		/// <param name="dataValue">DataValue of the Relation to be deleted</param>
		/// <param name="valuePrimitive">ValuePrimitive of the Relation to be deleted</param>
		public void DeleteDataValueValuePrimitiveRelation(
			long dataValue,
			long valuePrimitive)
		{
			XmlWriter.WriteStartElement("deleteDataValueValuePrimitiveRelation");
			XmlWriter.WriteAttributeString("dataValue", dataValue.ToString());
			XmlWriter.WriteAttributeString("valuePrimitive", valuePrimitive.ToString());
			XmlWriter.WriteEndElement();

			newLine();
		}

		/// <summary>
		/// Adds a new deleteLinkClass record to the script
		/// </summary>
		/// <param name="id">ID of the LinkClass to be deleted</param>
		public void DeleteLinkClass(
			long id)
		{
			XmlWriter.WriteStartElement("deleteLinkClass");
			XmlWriter.WriteAttributeString("id", id.ToString());
			XmlWriter.WriteEndElement();

			newLine();
		}

		/// <summary>
		/// Adds a new deleteDataClass record to the script
		/// </summary>
		/// <param name="id">ID of the DataClass to be deleted</param>
		public void DeleteDataClass(
			long id)
		{
			XmlWriter.WriteStartElement("deleteDataClass");
			XmlWriter.WriteAttributeString("id", id.ToString());
			XmlWriter.WriteEndElement();

			newLine();
		}

		/// <summary>
		/// Adds a new version tag to the script
		/// </summary>
		/// <param name="id">ID of the version</param>
		/// <param name="timestamp">time stamp of the version</param>
		/// <param name="initiator">initiator of the version</param>
		public void AddVersion(
			long id,
			DateTime timestamp,
			string initiator)
		{
			XmlWriter.WriteStartElement("version");
			XmlWriter.WriteAttributeString("id", id.ToString());
			XmlWriter.WriteAttributeString("time", timestamp.ToString());
			XmlWriter.WriteAttributeString("initiator", initiator);
			XmlWriter.WriteEndElement();

			newLine();
		}

		/// <summary>
		/// Adds a new version tag to the script
		/// </summary>
		/// <param name="version">Version to be added</param>
		public void AddVersion(SCHEMA.ST4.Core.VersionInfo version)
		{
			AddVersion(version.Number, version.Timestamp, version.Initiator);
		}

		/// <summary>
		/// Adds a new NodeValue to the script
		/// </summary>
		/// <param name="node">Node the NodeValue is associated to </param>
		/// <param name="dataClass">NodeDataClass of the NodeValue </param>
		/// <param name="modified">Version of last modification </param>
		/// <param name="created">Version of creation </param>
		/// <param name="value">Value of the NodeValue </param>
		public void AddNodeValue(
			long node,
			long dataClass,
			long modified,
			long created,
			object value)
		{
			// Readers are drained to a string first; their content is always written as CDATA in
			// this overload, while any other value goes out as plain escaped text.
			if (value != null && (value is System.IO.TextReader))
				addNodeValue(node, dataClass, modified, created, ((System.IO.TextReader)value).ReadToEnd(), true);
			else if(value != null && (value is System.Xml.XmlReader))
				addNodeValue(node, dataClass, modified, created, ((System.Xml.XmlReader)value).ReadOuterXml(), true);
			else
				addNodeValue(node, dataClass, modified, created, value, false);
		}

		/// <summary>
		/// Adds a new NodeValue to the script
		/// </summary>
		/// <param name="node">Node the NodeValue is associated to </param>
		/// <param name="dataClass">NodeDataClass of the NodeValue </param>
		/// <param name="modified">Version of last modification </param>
		/// <param name="created">Version of creation </param>
		/// <param name="value">Value of the NodeValue </param>
		/// <param name="writeCData">writes the value as CData, if value is not null, primitive type will be used otherwise. </param>
		public void AddNodeValue(
			long node,
			long dataClass,
			long modified,
			long created,
			object value,
			bool writeCData)
		{
			if (value != null && (value is System.IO.TextReader))
				addNodeValue(node, dataClass, modified, created, ((System.IO.TextReader)value).ReadToEnd(), writeCData);
			else if(value != null && (value is System.Xml.XmlReader))
				addNodeValue(node, dataClass, modified, created, ((System.Xml.XmlReader)value).ReadOuterXml(), writeCData);
			else
				addNodeValue(node, dataClass, modified, created, value, writeCData);
		}

		/// <summary>
		/// Node elements cannot nest; a second start without an end throws IS1520.
		/// </summary>
		public void WriteStartNode(long nodeId)
		{
			if(nodeTagOpened)
				throw new IndexException("IS1520");
			XmlWriter.WriteStartElement("node");
			XmlWriter.WriteAttributeString("id", nodeId.ToString());
			newLine();
			nodeTagOpened = true;
		}

		public void WriteEndNode()
		{
			if(!nodeTagOpened)
				throw new IndexException("IS1521");
			XmlWriter.WriteEndElement();
			newLine();
			nodeTagOpened = false;
		}

		/// <summary>
		/// A dataValue is only legal inside an open node and cannot nest; IS1522 and IS1523 guard
		/// these two rules.
		/// </summary>
		public void WriteStartDataValue(long dataValueId, long dataClassId)
		{
			if(!nodeTagOpened)
				throw new IndexException("IS1522");
			if(dataValueTagOpened)
				throw new IndexException("IS1523");
			XmlWriter.WriteStartElement("dataValue");
			XmlWriter.WriteAttributeString("id", dataValueId.ToString());
			XmlWriter.WriteAttributeString("dataClass", dataClassId.ToString());
			newLine();
			dataValueTagOpened = true;
		}

		public void WriteEndDataValue()
		{
			if(!dataValueTagOpened)
				throw new IndexException("IS1524");

			XmlWriter.WriteEndElement();
			newLine();
			dataValueTagOpened = false;
		}

		/// <summary>
		/// Needs an open dataValue (IS1525). A null value writes an empty valuePrimitive with no
		/// data child, unlike an empty string, which still writes a data element.
		/// </summary>
		public void WriteValuePrimitive(long id, long modified, long created, string value, bool writeCData)
		{
			if(!dataValueTagOpened)
				throw new IndexException("IS1525");
			XmlWriter.WriteStartElement("valuePrimitive");
			XmlWriter.WriteAttributeString("id", id.ToString());
			XmlWriter.WriteAttributeString("modified", modified.ToString());
			XmlWriter.WriteAttributeString("created", created.ToString());
			newLine();
			if(value != null)
			{
				XmlWriter.WriteStartElement("data");
				if(writeCData)
					XmlWriter.WriteCData(value);
				else
					XmlWriter.WriteString(value);
				XmlWriter.WriteEndElement();
				newLine();
			}

			XmlWriter.WriteEndElement();
			newLine();
		}

		/// <summary>
		/// Needs an open dataValue. The stream is read from its current position to the end and is
		/// left open; a null stream gives an empty valuePrimitive.
		/// </summary>
		public void WriteValuePrimitive(long id, long modified, long created, Stream value)
		{
			if(!dataValueTagOpened)
				throw new IndexException("IS1525");
			XmlWriter.WriteStartElement("valuePrimitive");
			XmlWriter.WriteAttributeString("id", id.ToString());
			XmlWriter.WriteAttributeString("modified", modified.ToString());
			XmlWriter.WriteAttributeString("created", created.ToString());
			newLine();
			if(value != null)
			{
				byte[] buffer = new byte[BufferSize];
				int read = 0;
				XmlWriter.WriteStartElement("data");
				while((read = value.Read(buffer, 0, BufferSize)) > 0)
					XmlWriter.WriteBase64(buffer, 0, read);
				XmlWriter.WriteEndElement();
				newLine();
			}

			XmlWriter.WriteEndElement();
			newLine();
		}

		/// <summary>
		/// Adds a new NodeValue to the script
		/// </summary>
		/// <remarks>
		/// Please see the documentation for details on how
		/// to use this utility function. Please also see the 
		/// documentation for the XML tag &lt;nodeValue&gt;
		/// for details on how data is interpreted.
		/// </remarks>
		/// <param name="node">Node the NodeValue is associated to </param>
		/// <param name="dataClass">NodeDataClass of the NodeValue </param>
		/// <param name="modified">Version of last modification </param>
		/// <param name="created">Version of creation </param>
		/// <param name="value">Value of the NodeValue </param>
		/// <param name="writeCData">Value of the NodeValue </param>
		private void addNodeValue(
			long node,
			long dataClass,
			long modified,
			long created,
			object value,
			bool writeCData)
		{
			long dataValueId = nodeValueId(node, dataClass);

			// Each value is written as its own node, dataValue and valuePrimitive triple. The
			// valuePrimitive reuses the dataValue id, and a null value leaves the dataValue empty.
			WriteStartNode(node);
			WriteStartDataValue(dataValueId, dataClass);

			if(value != null)
			{
				if(value is System.IO.Stream)
					WriteValuePrimitive(dataValueId, modified, created, (System.IO.Stream) value);
				else
					WriteValuePrimitive(dataValueId, modified, created, value.ToString(), writeCData);
			}
			WriteEndDataValue();
			WriteEndNode();
		}

		/// <summary>
		/// The dataValue id of a node value, which comes from node and class, so DeleteNodeValue
		/// rebuilds the id that addNodeValue wrote: the node fills the upper 32 bits and the class
		/// the lower ones. For example node 12, class 5 gives -51539607557. Pairs stay apart while
		/// the node is below 2^31 and the class below 2^32; larger values overflow or share bits.
		/// </summary>
		private static long nodeValueId(long node, long dataClass)
		{
			return -((Math.Abs(node) << 32) | Math.Abs(dataClass));
		}

		/// <summary>
		/// Adds a new deleteNodeValue record to the script
		/// </summary>
		/// <param name="node">Node the NodeValue is associated to</param>
		/// <param name="dataClass">NodeDataClass of the NodeValue</param>
		public void DeleteNodeValue(
			long node,
			long dataClass)
		{
			long dataValueId = nodeValueId(node, dataClass);

			// DataValue delete record
			XmlWriter.WriteStartElement("deleteDataValue");
			XmlWriter.WriteAttributeString("id", dataValueId.ToString());
			XmlWriter.WriteEndElement();

			newLine();

			// ValuePrimitive delete record
			XmlWriter.WriteStartElement("deleteValuePrimitive");
			XmlWriter.WriteAttributeString("id", dataValueId.ToString());
			XmlWriter.WriteEndElement();

			newLine();
		}

		/// <summary>
		/// Finishes the script
		/// </summary>
		/// <remarks>
		/// This function finishes the script file.
		/// It is necessary to call this function after
		/// the last record has been added to the file.
		/// </remarks>
		public void Close()
		{
			// Ends the root import element. Open node or dataValue elements are not closed here,
			// and calling Close or Dispose a second time goes past the root.
			XmlWriter.WriteEndElement();
			XmlWriter.Close();
		}

		#region IDisposable Members

		/// <summary>
		/// Disposes the object, closes script afterwards.
		/// </summary>
		public void Dispose()
		{
			Close();
		}

		#endregion 

		public readonly XmlTextWriter XmlWriter;

		#region private definitions

		/// <summary>
		/// Stores if the node tag is opened and not closed.
		/// </summary>
		private bool nodeTagOpened = false;

		/// <summary>
		/// Stores if the dataValue tag is opened and not closed.
		/// </summary>
		private bool dataValueTagOpened = false;

		private void newLine()
		{
			// Whitespace between records keeps one record per line and adds no content to the
			// elements.
			XmlWriter.WriteWhitespace("\n");
		}
		#endregion
	}
}
