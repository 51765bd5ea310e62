/*
 * Replays an XML change script against the client's data items. Process streams the file with an
 * XmlTextReader and sends each recognised element name to a handler. Each handler reads the
 * element's attributes and adds, updates or deletes versions, data classes, link classes, nodes,
 * links, data values or value primitives. Nesting is tracked in shared fields rather than a stack:
 * a node element sets the current node, a dataValue inside it selects the target data item, and
 * valuePrimitive elements inside that are saved to that item. The end tags of node and dataValue
 * clear that context again. Missing attributes are logged and the element skipped, while parse or
 * store failures abort the run with a ConfigurationException.
 */
using System;
using SCHEMA.Commons.Logging;
using System.IO;
using System.Xml;
using SCHEMA.ST4.Index.Core.Items;
using SCHEMA.ST4.Index.Messages;
using Siemens.Automation.ST4.Commons.Logging;
using SCHEMA.ST4.Index.Core.ProjectExceptions;
using SCHEMA.ST4.Index.Core.Client;
using SCHEMA.ST4.Core;

namespace SCHEMA.ST4.Index.Core.Custom
{
	/// <summary>
	/// Holds per-run parse state in fields, so one instance must not process two files at once;
	/// Process resets that state at its start, which allows one instance to run several files one
	/// after another.
	/// </summary>
	public class ScriptReader
	{
		/// <summary>
		/// Client whose Processor supplies the data items, the node and link class descriptors and
		/// the message texts used by every handler; set once in the constructor after a null check,
		/// so it is never null afterwards.
		/// </summary>
		public readonly Client.Client ST4Client;

		#region XML KEYS
		/// <summary>
		/// Element and attribute names as written in the script; several, such as Id, Name, Node,
		/// DataValue, ValuePrimitive and LinkClass, serve both as element names in Process and as
		/// attribute names in the handlers.
		/// </summary>
		public const string Root = "import";
		public const string Version = "version";
		public const string DataValue = "dataValue";
		public const string Id = "id";
		public const string Initiator = "initiator";
		public const string Time = "time";
		public const string Created = "created";
		public const string Modified = "modified";
		public const string NodeDataClass = "nodeDataClass";
		public const string LinkDataClass = "linkDataClass";
		public const string Name = "name";
		public const string Type = "type";
		public const string Node = "node";
		public const string ValuePrimitive = "valuePrimitive";
		public const string Data = "data";
		public const string Aspect = "aspect";
		public const string Custom = "custom";
		public const string DeleteDataClass = "deleteDataClass";
		public const string DataClass = "dataClass";
		public const string LinkClass = "linkClass";
		public const string DeleteLinkClass = "deleteLinkClass";
		public const string AddLink = "addLink";
		public const string DeleteLink = "deleteLink";
		public const string Source = "source";
		public const string Target = "target";
		public const string Link = "link";
		public const string DeleteDataValue = "deleteDataValue";
		public const string DeleteValuePrimitive = "deleteValuePrimitive";
		public const string DeleteNodeDataValueRelation = "deleteNodeDataValueRelation";
		public const string DeleteDataValueValuePrimitiveRelation = "deleteDataValueValuePrimitiveRelation";
		
		#endregion

		/// <summary>
		/// Chunk size in bytes (64 × 1024 = 65536) for decoding base64 binary content in getValue;
		/// longer content is decoded in several chunks.
		/// </summary>
		public const int BufferSize = 64*1024;

		/// <summary>
		/// DataClass-Id -> DataType
		/// </summary>
		private System.Collections.Hashtable dataClasses;

		#region STATE
		/// <summary>
		/// Id of the node element currently open, or -1 outside any node; processNode sets it and
		/// the node end tag clears it.
		/// </summary>
		private long lastNodeId = -1;
		/// <summary>
		/// Id of the dataValue opened most recently; processValuePrimitive relates new primitives
		/// to it.
		/// </summary>
		private long lastDataValue = -1;
		/// <summary>
		/// Checked together with lastNodeId in processDataValue; Process resets it to -1 at the
		/// start of each run.
		/// </summary>
		private long lastLink = -1;
		/// <summary>
		/// True between a dataValue start tag and its end tag; it guards against nested dataValues
		/// and against primitives found outside a dataValue.
		/// </summary>
		private bool isInDataValue = false;
		/// <summary>
		/// Data item chosen from the current dataValue's class; null means that primitives under
		/// that dataValue are skipped without saving.
		/// </summary>
		private IDataItem lastItem = null;
		#endregion

		public ScriptReader(Client.Client client)
		{
			// A null client is logged and thrown before any field is set.
			if(client == null)
			{
				var ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0029);
				Logger.Log(this.GetType(), ex);
				throw ex;
			}

			ST4Client = client;
			this.dataClasses = new System.Collections.Hashtable();

			// Seeds the class-to-type map from every class id each data item already knows; if two
			// items list the same id, the item enumerated later decides its type.
			foreach (IDataItem item in client.Processor.ItemsInformation.DataItems)
			{
				foreach (long id in item.DataClasses)
					this.dataClasses[id] = item.DataType;
			}
		}

		/// <summary>
		/// Reads the whole file in one pass. Each handler gets the reader positioned on the
		/// element's start tag and may move it onto the attributes or, in getValue, through the
		/// children; the loop then continues from wherever the handler left the reader.
		/// </summary>
		public void Process(string path)
		{
			// Clears context from any earlier run, so an open node or dataValue from a previous
			// file cannot carry over into this one.
			lastNodeId = lastDataValue = lastLink = -1; isInDataValue = false; lastItem = null;
			// Failures of File.OpenRead, such as a missing file, are not wrapped and reach the
			// caller unchanged; the using block closes the stream even when a handler throws.
			using(Stream stream = File.OpenRead(path))
			{
				XmlTextReader reader = null;

				try
				{
					// Only the construction of the reader is guarded here; malformed XML found
					// later surfaces as an exception from reader.Read inside the loop.
					reader = new XmlTextReader(stream);
				}
				catch(Exception exc)
				{
					Log.Error(this.GetType(), path, exc);
					throw new SCHEMA.ST4.Index.Messages.ConfigurationException("IS1500", path, exc.Message);
				}

				// Only start and end tags are acted on; text, whitespace and every other node type
				// are passed over.
				while(reader.Read())
				{
					if(reader.NodeType == XmlNodeType.Element)
					{
						// Names are compared case-sensitively against the constants; any other
						// element name only draws a warning, and its children are still visited.
						switch(reader.Name)
						{
							case Root:
								processRoot(reader);
								break;
							case Version:
								if(reader.NodeType == XmlNodeType.Element)
									processVersion(reader);
								break;
							case NodeDataClass:
								if(reader.NodeType == XmlNodeType.Element)
									processDataClass(reader, true);
								break;
							case LinkDataClass:
								if(reader.NodeType == XmlNodeType.Element)
									processDataClass(reader, false);
								break;
							case Node:
								if(reader.NodeType == XmlNodeType.Element)
									processNode(reader);
								break;
							case DataValue:
								if(reader.NodeType == XmlNodeType.Element)
									processDataValue(reader);
								break;
							case ValuePrimitive:
								if(reader.NodeType == XmlNodeType.Element)
									processValuePrimitive(reader);
								break;

							case DeleteDataClass:
								if(reader.NodeType == XmlNodeType.Element)
									deleteDataClass(reader);
								break;
							case LinkClass:
								if(reader.NodeType == XmlNodeType.Element)
									addLinkClass(reader);
								break;
							case DeleteLinkClass:
								if(reader.NodeType == XmlNodeType.Element)
									deleteLinkClass(reader);
								break;
							case AddLink:
								if(reader.NodeType == XmlNodeType.Element)
									addLink(reader);
								break;
							case DeleteLink:
								if(reader.NodeType == XmlNodeType.Element)
									deleteLink(reader);
								break;
							case DeleteDataValue:
								if(reader.NodeType == XmlNodeType.Element)
									deleteDataValue(reader);
								break;
							case DeleteValuePrimitive:
								if(reader.NodeType == XmlNodeType.Element)
									deleteValuePrimitive(reader);
								break;
							case DeleteNodeDataValueRelation:
								if(reader.NodeType == XmlNodeType.Element)
									deleteNodeDataValueRelation(reader);
								break;
							case DeleteDataValueValuePrimitiveRelation:
								if(reader.NodeType == XmlNodeType.Element)
									deleteDataValueValuePrimitiveRelation(reader);
								break;
							// A data element reached here belongs to a valuePrimitive whose
							// content getValue did not read, for example when the stored copy was
							// already current, so it is only noted at debug level.
							case Data:
								if(reader.NodeType == XmlNodeType.Element)
									Log.Debug(this.GetType(), string.Format("Don't read data line {0} position {1}", reader.LineNumber, reader.LinePosition));
								break;
							default:
								Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("unknownelement", reader.Name, reader.LineNumber, reader.LinePosition));
								break;
						}
					}
					else if(reader.NodeType == XmlNodeType.EndElement)
					{
						// End tags close the context opened by node and dataValue; without this,
						// the next node would be rejected as nested and the next dataValue as a
						// dataValue inside a dataValue.
						switch(reader.Name)
						{
							case Node:
								this.lastNodeId = -1;
								break;
							case DataValue:
								this.isInDataValue = false;
								break;
						}
					}
				}

				// Reached only when every element was handled without an exception.
				reader.Close();
			}
		}

		#region ValuePrimitive
		/// <summary>
		/// Saves or updates one value primitive in the item chosen by the enclosing dataValue. Id,
		/// modified and created are required, and aspect defaults to 0 when absent.
		/// </summary>
		private void processValuePrimitive(XmlTextReader reader)
		{
			string id = null, modified = null, created = null, aspect = null, custom = null;

			while(reader.MoveToNextAttribute())
			{
				switch(reader.Name)
				{
					case Id:
						id = reader.Value;
						break;
					case Modified:
						modified = reader.Value;
						break;
					case Created:
						created = reader.Value;
						break;
					case Aspect:
						aspect = reader.Value;
						break;
					case Custom:
						custom = reader.Value;
						break;
					default:
						Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("unknownattribute", reader.Name, DataValue, reader.LineNumber, reader.LinePosition));
						break;
				}
			}

			// A primitive missing any required attribute is logged and skipped, and the script
			// carries on.
			if(id == null || modified == null || created == null)
			{
				Log.Error(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("datavalueincorrect",ValuePrimitive, Id, id, Modified, modified, Created, created, reader.LineNumber, reader.LinePosition));
				return;
			}

			try
			{
				// The IS1508 exception thrown here is caught by the catch below and rethrown as
				// IS1509, so callers see only the outer code.
				if(!this.isInDataValue)
				{
					Log.Error("dvwithoutnode", ValuePrimitive, DataValue, reader.LineNumber, reader.LinePosition, id);
					throw new ConfigurationException("IS1508", id);
				}
				// When the dataValue's class or item could not be resolved, lastItem is null and
				// the primitive is skipped without any message.
				if(this.lastItem != null)
				{
					// A non-numeric id, modified, created or aspect throws here and ends up as
					// IS1509.
					long idLong = long.Parse(id);
					long modifiedLong = long.Parse(modified);
					long createdLong = long.Parse(created);
					long aspectLong = aspect == null ? 0 : long.Parse(aspect);

					// The store reports the modified stamp it holds for this id, or a negative
					// number when the id is new. Example: with 5 stored, an incoming 7 updates the
					// value, while an incoming 5 or 3 leaves it untouched; getValue is then not
					// called, so the data child is left for the main loop.
					long storedModifiedLong = this.lastItem.ContainsValuePrimitive(idLong);
					if(storedModifiedLong < 0)
					{
						// A new primitive is saved and linked to the current dataValue with the
						// same aspect; getValue runs while the arguments are evaluated and moves
						// the reader to the valuePrimitive end tag.
						this.lastItem.SaveValuePrimitive(idLong, modifiedLong, createdLong, getValue(reader, idLong, modifiedLong), aspectLong);
						this.lastItem.SaveDvVpRelation(idLong, this.lastDataValue, aspectLong);
					}
					else if(storedModifiedLong < modifiedLong)	
						this.lastItem.Update(idLong, modifiedLong, getValue(reader, idLong, modifiedLong));
					Log.Debug(this.GetType(), "Saved ValuePrimitive {0} {1} {2}", idLong, modifiedLong, this.lastItem.DataType);
				}
			}
			catch (Exception exc)
			{
				Log.Error(this.GetType(), exc);
				throw new ConfigurationException("IS1509", exc.Message);
			}
		}

		/// <summary>
		/// Advances the reader to the valuePrimitive end tag and converts the content of the
		/// non-empty data child according to the current item's DataType. It returns null when
		/// there is no such child, no matching content node or a type not listed here. String,
		/// DateTime, decimal, double and int expect a text node.
		/// </summary>
		private object getValue(XmlTextReader reader, long id, long modified)
		{
			object result = null;

			// The end-tag test comes first, so the loop stops on the valuePrimitive end tag
			// without reading past it; the next Read in Process then moves beyond that tag.
			while(!(reader.NodeType == XmlNodeType.EndElement && reader.Name == ValuePrimitive) && reader.Read())
			{
				if(reader.NodeType == XmlNodeType.Element && reader.Name == Data && !reader.IsEmptyElement)
				{
					switch(this.lastItem.DataType)
					{
						case DataTypes.String:
							reader.Read();
							if(reader.NodeType == XmlNodeType.Text)
								result = reader.Value;
							
							break;
						// DateTime, decimal, double and int values are parsed under the current
						// culture; a value that does not parse throws, and processValuePrimitive
						// rethrows it as a ConfigurationException.
						case DataTypes.DateTime:
							reader.Read();
							if(reader.NodeType == XmlNodeType.Text)
								result = DateTime.Parse(reader.Value);
							break;
						case DataTypes.Decimal:
							reader.Read();
							if(reader.NodeType == XmlNodeType.Text)
								result = decimal.Parse(reader.Value);
							break;
						case DataTypes.Double:
							reader.Read();
							if(reader.NodeType == XmlNodeType.Text)
								result = double.Parse(reader.Value);
							break;
						case DataTypes.Int32:
							reader.Read();
							if(reader.NodeType == XmlNodeType.Text)
								result = int.Parse(reader.Value);
							break;
						// Base64 content is decoded chunk by chunk into a memory stream;
						// ReadBase64 returns 0 once the element's content is used up, which ends
						// the loop.
						case DataTypes.Binary:
							byte[] buff = new byte[BufferSize];
							int read = -1;

							MemoryStream m = new MemoryStream();

							while(reader.Name == Data && (read = reader.ReadBase64(buff, 0, BufferSize)) > 0)
								m.Write(buff, 0, read);


							m.Flush();
							// Rewinds the stream so whoever consumes it reads from the first byte.
							m.Position = 0;

							result = m;

							break;
						// Text and Xml values are taken only from a CDATA section; plain text
						// content yields null.
						case DataTypes.Text:
							reader.Read();
							if(reader.NodeType == XmlNodeType.CDATA)
								result = reader.Value;
							break;
						case DataTypes.Xml:
							reader.Read();
							if(reader.NodeType == XmlNodeType.CDATA)
								result = reader.Value;
							break;
					}
				}
			}
			return result;
		}
		#endregion

		#region DataValue
		/// <summary>
		/// Opens a dataValue. It requires an enclosing node and marks the reader as inside a
		/// dataValue. It resolves the class id to a data type and then to the data item that will
		/// receive the primitives. It stores the dataValue if that item lacks it and relates it to
		/// the current node.
		/// </summary>
		private void processDataValue(XmlTextReader reader)
		{
			string id = null, dataClass = null;

			while(reader.MoveToNextAttribute())
			{
				switch(reader.Name)
				{
					case Id:
						id = reader.Value;
						break;
					case DataClass:
						dataClass = reader.Value;
						break;
					default:
						Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("unknownattribute", reader.Name, DataValue, reader.LineNumber, reader.LinePosition));
						break;
				}
			}

			// Missing id or dataClass skips the element without setting isInDataValue, so
			// primitives inside it then fail the check in processValuePrimitive.
			if(id == null || dataClass == null)
			{
				Log.Error(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("datavalueincorrect",DataValue, Id, id, DataClass, dataClass, reader.LineNumber, reader.LinePosition));
				return;
			}

			try
			{
				// Valid only inside a node or while lastLink is set; both throws in this block are
				// caught below and rethrown as IS1507.
				if(this.lastNodeId < 0 && this.lastLink < 0)
				{
					Log.Error("dvwithoutdatastorage", DataValue, Node, Link, reader.LineNumber, reader.LinePosition, id);
					throw new ConfigurationException("IS1505", id);
				}
				if(this.isInDataValue)
				{
					Log.Error("dvindv", id, this.lastDataValue, reader.LineNumber, reader.LinePosition);
					throw new ConfigurationException("IS1506", this.lastDataValue.ToString(), id );
				}
				// Context is set before the class lookup, so even when the class turns out to be
				// unknown, the end tag still pairs with this start and the primitives are merely
				// skipped.
				this.lastDataValue = long.Parse(id);
				this.isInDataValue = true;
				// Reset first, so that a primitive under this dataValue cannot be saved into the
				// previous dataValue's item if the class is unknown or no item matches.
				this.lastItem = null;

				long dataClassId = long.Parse(dataClass);
            
				// Looks up with a long key, matching the boxed long keys stored by the constructor
				// and processDataClass.
				object mappedType = this.dataClasses[dataClassId];

				if(mappedType == null)
				{
					Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("unknowndataclass", dataClassId, reader.LineNumber, reader.LinePosition));
					return;
				}

				DataTypes dataType = (DataTypes)mappedType;

				// There is no break: if several items share the type, the last one enumerated
				// becomes lastItem.
				foreach (IDataItem item in this.ST4Client.Processor.ItemsInformation.DataItems)
				{
					if(item.DataType == dataType)
						this.lastItem = item;
				}

				if(this.lastItem == null)
				{
					Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("unknowndataitem", id, dataClass, dataType, reader.LineNumber, reader.LinePosition));
					return;
				}

				if(!this.lastItem.ContainsDataValue(this.lastDataValue))
				{
					// Only the node case stores a new dataValue, passing the class id again;
					// otherwise just a warning is logged.
					if(this.lastNodeId > 0)
						this.lastItem.SaveNodeDataValue(this.lastDataValue, long.Parse(dataClass), null);
					else 
						Log.Warn(this.GetType(), "Link not implemented");
				}
				// The relation is recorded only for nodes present in NodeDescriptors; otherwise a
				// warning names the node and the dataValue.
				if(this.ST4Client.Processor.NodeDescriptors.Contains(new Id(this.lastNodeId)))
					this.lastItem.SaveNodeDataValueRelation(this.lastNodeId, this.lastDataValue);
				else
					Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("nodenotsaved", lastNodeId, lastDataValue));
			}
			catch(Exception exc)
			{
				Log.Error(this.GetType(), exc);
				throw new ConfigurationException("IS1507", exc.Message);
			}
		}
		#endregion

		#region Node
		/// <summary>
		/// Opens a node: rejects a node nested inside another, records its id as context for the
		/// dataValues that follow, and reports the node to the processor as created.
		/// </summary>
		private void processNode(XmlTextReader reader)
		{
			string id = null;

			while(reader.MoveToNextAttribute())
			{
				if(reader.Name == Id)
					id = reader.Value;
				else
					Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("unknownattribute", reader.Name, DataClass, reader.LineNumber, reader.LinePosition));
			}

			// Missing id: the node is logged and skipped with lastNodeId left at -1, so dataValues
			// inside it throw in processDataValue.
			if(id == null)
			{
				Log.Error(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("nodeincorrect",DataClass, Id, id, reader.LineNumber, reader.LinePosition));
				return;
			}

			try
			{
				// The node end tag resets lastNodeId to -1, so a positive value here means the
				// previous node is still open.
				if(this.lastNodeId > 0)
				{
					Log.Error("twonodes", this.lastNodeId, id, reader.LineNumber, reader.LinePosition);
					throw new ConfigurationException("IS1503", this.lastNodeId.ToString(), id);
				}
				this.lastNodeId = long.Parse(id);
				
				// Every node met in the script is reported with the Created change kind.
				this.ST4Client.Processor.ChangeObject(new Id(this.lastNodeId), (int)StChangeKinds.Created);
			}
			catch(Exception exc)
			{
				Log.Error(this.GetType(), exc);
				throw new ConfigurationException("IS1504", exc.Message);
			}
		}
		#endregion

		#region DataClass
		/// <summary>
		/// Adds or renames a node or link data class in the data item whose type matches the type
		/// attribute, and records the id's type so later dataValues in the same script can resolve
		/// it.
		/// </summary>
		private void processDataClass(XmlTextReader reader, bool isNodeDataClass)
		{
			string id = null, name = null, type = null;

			while(reader.MoveToNextAttribute())
			{
				switch(reader.Name)
				{
					case Id:
						id = reader.Value;
						break;
					case Name:
						name = reader.Value;
						break;
					case Type:
						type = reader.Value;
						break;
					default:
						Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("unknownattribute", reader.Name, DataClass, reader.LineNumber, reader.LinePosition));
						break;
				}
			}

			if(id == null || name == null || type == null)
			{
				Log.Error(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("dataclassincorrect",DataClass, Id, id, Name, name, Type, type, reader.LineNumber, reader.LinePosition));
				return;
			}

			try
			{
				// Matching is case-insensitive, so type="string" and type="String" both give
				// DataTypes.String; an unknown name throws and ends up as IS1502.
				DataTypes dataType = (DataTypes)Enum.Parse(typeof(DataTypes), type, true);
				IDataItem item = null;

				// As in processDataValue, the last item with the type wins.
				foreach (IDataItem tmp in this.ST4Client.Processor.ItemsInformation.DataItems)
				{
					if(tmp.DataType == dataType)
						item = tmp;
				}

				if(item == null)
				{
					Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("unknowndataitem", id, name, type));
					return;
				}

				long idLong =long.Parse(id);
				// An existing class is only renamed; isNodeDataClass takes effect only when the
				// class is added.
				if(item.ContainsDataClass(idLong))
					item.UpdateDataClass(idLong, name);
				else
					item.AddDataClass(idLong, name, isNodeDataClass);

				this.dataClasses[idLong] = item.DataType;
			}
			catch(Exception exc)
			{
				Log.Error(this.GetType(), exc);
				throw new ConfigurationException("IS1502", exc.Message);
			}
		}
		#endregion

		#region Version
		/// <summary>
		/// Adds one version entry from the id, time and initiator attributes, all three of which
		/// are required.
		/// </summary>
		private void processVersion(XmlTextReader reader)
		{
			string id = null, initiator = null, time = null;

			while(reader.MoveToNextAttribute())
			{
				switch(reader.Name)
				{
					case Id:
						id = reader.Value;
						break;
					case Initiator:
						initiator = reader.Value;
						break;
					case Time:
						time = reader.Value;
						break;
					default:
						Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("unknownattribute", reader.Name, Version, reader.LineNumber, reader.LinePosition));
						break;
				}
			}

			if(id == null || initiator == null || time == null)
			{
				Log.Error(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("versionincorrect",Version, Id, id, Initiator, initiator, Time, time, reader.LineNumber, reader.LinePosition));
				return;
			}

			try
			{
				// Time is parsed with DateTime.Parse under the current culture; a non-numeric id
				// or unreadable time becomes IS1501.
				this.ST4Client.Processor.ItemsInformation.VersionItem.Add(long.Parse(id), DateTime.Parse(time), initiator);
			}
			catch(Exception exc)
			{
				Log.Error(this.GetType(), exc);
				throw new ConfigurationException("IS1501", exc.Message);
			}
		}
		#endregion

		#region Root
		/// <summary>
		/// Logs the value of the root element's first attribute, whatever its name; a root without
		/// attributes logs nothing.
		/// </summary>
		private void processRoot(XmlTextReader reader)
		{
			if(reader.MoveToFirstAttribute())
				Log.Info(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("skripttime", reader.Value));
		}
		#endregion

		#region deleteDataClass
		/// <summary>
		/// Removes a data class from every data item, since the owner is not looked up, and drops
		/// it from the local map so later dataValues naming it are warned about as unknown.
		/// </summary>
		private void deleteDataClass(XmlTextReader reader)
		{
			string id = null;

			while(reader.MoveToNextAttribute())
			{
				switch(reader.Name)
				{
					case Id:
						id = reader.Value;
						break;
					default:
						Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("unknownattribute", reader.Name, DeleteDataClass, reader.LineNumber, reader.LinePosition));
						break;
				}
			}

			if(id == null)
			{
				Log.Error(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("dataclassincorrect",DeleteDataClass, Id, id, null, null, null, null, reader.LineNumber, reader.LinePosition));
				return;
			}

			try
			{
				long idLong = long.Parse(id);

				foreach(IDataItem item in this.ST4Client.Processor.ItemsInformation.DataItems)
					item.DeleteDataClass(idLong);

				this.dataClasses.Remove(idLong);
			}
			catch(Exception exc)
			{
				Log.Error(this.GetType(), exc);
				throw new ConfigurationException("IS1510", exc.Message, "DataClass");
			}
		}
		#endregion

		#region LinkClass

		/// <summary>
		/// Registers a link class by id and name in the processor's link class descriptors.
		/// </summary>
		private void addLinkClass(XmlTextReader reader)
		{
			string id = null, name = null;

			while(reader.MoveToNextAttribute())
			{
				switch(reader.Name)
				{
					case Id:
						id = reader.Value;
						break;
					case Name:
						name = reader.Value;
						break;
					default:
						Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("unknownattribute", reader.Name, LinkClass, reader.LineNumber, reader.LinePosition));
						break;
				}
			}

			if(id == null || name == null)
			{
				Log.Error(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("dataclassincorrect",LinkClass, Id, id, Name, name, reader.LineNumber, reader.LinePosition));
				return;
			}

			try
			{
				// Loads the stored link classes first when the set is empty; adding first would
				// make the set non-empty and stop addLink from ever loading the stored classes.
				if(this.ST4Client.Processor.LinkClassDescriptors.Count == 0)
					this.ST4Client.Processor.ItemsInformation.LinkClassItem.Load(this.ST4Client.Processor.LinkClassDescriptors);

				this.ST4Client.Processor.LinkClassDescriptors.Add(long.Parse(id), name);
			}
			catch(Exception exc)
			{
				Log.Error(this.GetType(), exc);
				throw new ConfigurationException("IS1511", exc.Message);
			}
		}
		#endregion

		#region deleteLinkClass
		/// <summary>
		/// Deletes a link class by id through the link class item.
		/// </summary>
		private void deleteLinkClass(XmlTextReader reader)
		{
			string id = null;

			while(reader.MoveToNextAttribute())
			{
				switch(reader.Name)
				{
					case Id:
						id = reader.Value;
						break;
					default:
						Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("unknownattribute", reader.Name, DeleteLinkClass, reader.LineNumber, reader.LinePosition));
						break;
				}
			}

			if(id == null)
			{
				Log.Error(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("dataclassincorrect",DeleteLinkClass, Id, id, null, null, null, null, reader.LineNumber, reader.LinePosition));
				return;
			}

			try
			{
				long idLong = long.Parse(id);

				this.ST4Client.Processor.ItemsInformation.LinkClassItem.DeleteLinkClass(idLong);
			}
			catch(Exception exc)
			{
				Log.Error(this.GetType(), exc);
				throw new ConfigurationException("IS1511", exc.Message);
			}
		}
		#endregion
		#region AddLink

		/// <summary>
		/// Adds a link from a source node to a target node. It loads the node and link class
		/// descriptors on first use, looks up both nodes and the class name, and stores the link
		/// under the source's next child number. A missing node or class draws a warning and the
		/// link is skipped.
		/// </summary>
		private void addLink(XmlTextReader reader)
		{
			string id = null, source = null, target = null, linkClass = null;

			while(reader.MoveToNextAttribute())
			{
				switch(reader.Name)
				{
					case Id:
						id = reader.Value;
						break;
					case LinkClass:
						linkClass = reader.Value;
						break;
					case Source:
						source = reader.Value;
						break;
					case Target:
						target = reader.Value;
						break;
					default:
						Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("unknownattribute", reader.Name, AddLink, reader.LineNumber, reader.LinePosition));
						break;
				}
			}

			if(id == null || source == null || target == null || linkClass == null)
			{
				Log.Error(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("need4parameters",AddLink, Id, id, Source, source, Target, target, LinkClass, linkClass, reader.LineNumber, reader.LinePosition));
				return;
			}

			try
			{
				long sourceLong = long.Parse(source), 
					targetLong = long.Parse(target),
					linkClassLong = long.Parse(linkClass);

				// Same lazy load as for link classes: an empty descriptor set is filled from the
				// store before the lookups.
				if(this.ST4Client.Processor.NodeDescriptors.Count == 0)
					this.ST4Client.Processor.ItemsInformation.NodeItem.ReadNodes(this.ST4Client.Processor.NodeDescriptors);
                
				NodeDescriptor s = this.ST4Client.Processor.NodeDescriptors[new Id(sourceLong)], 
					t = this.ST4Client.Processor.NodeDescriptors[new Id(targetLong)];

				// An unknown source or target is skipped with a warning rather than aborting the
				// script.
				if(s == null)
				{
					Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("linksourcenotfound",AddLink, Id, id, Source, source, Target, target, LinkClass, linkClass, reader.LineNumber, reader.LinePosition));
					return;
				}
				if(t == null)
				{
					Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("linktargetnotfound",AddLink, Id, id, Source, source, Target, target, LinkClass, linkClass, reader.LineNumber, reader.LinePosition));
					return;
				}
				// The child number comes from the source descriptor's NextChildNumber, formatted
				// by IntToString, and the source's count is then written back through
				// UpdateChildCount.
				string childnumber = ST4Client.Processor.IntToString(s.NextChildNumber);
                            

				this.ST4Client.Processor.ItemsInformation.NodeItem.UpdateChildCount(sourceLong, s.Count);

				if(this.ST4Client.Processor.LinkClassDescriptors.Count == 0)
					this.ST4Client.Processor.ItemsInformation.LinkClassItem.Load(this.ST4Client.Processor.LinkClassDescriptors);

				string name = this.ST4Client.Processor.LinkClassDescriptors[linkClassLong];

				if(name == null)
				{
					Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("linkclassnotexists",AddLink, Id, id, Source, source, Target, target, LinkClass, linkClass, reader.LineNumber, reader.LinePosition));
					return;
				}

				// The link is stored with the class name, not its id; the id attribute is parsed
				// only here, so a non-numeric id fails at this point.
				this.ST4Client.Processor.ItemsInformation.NodeItem.AddLink(long.Parse(id), sourceLong, targetLong, childnumber, name, false);
			}
			catch(Exception exc)
			{
				// Failures are logged with the script position and rethrown as IS1513.
				Log.Error(this.GetType(),  string.Format("Line {0} Position {1}", reader.LineNumber, reader.LinePosition), exc);
				throw new ConfigurationException("IS1513", exc.Message);
			}
		}
		#endregion
		#region deleteLink
		/// <summary>
		/// Deletes one link by id through the node item; failures are logged with the script
		/// position.
		/// </summary>
		private void deleteLink(XmlTextReader reader)
		{
			string id = null;

			while(reader.MoveToNextAttribute())
			{
				switch(reader.Name)
				{
					case Id:
						id = reader.Value;
						break;
					default:
						Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("unknownattribute", reader.Name, DeleteLink, reader.LineNumber, reader.LinePosition));
						break;
				}
			}

			if(id == null)
			{
				Log.Error(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("dataclassincorrect",DeleteLink, Id, id, null, null, null, null, reader.LineNumber, reader.LinePosition));
				return;
			}

			try
			{
				long idLong = long.Parse(id);

				this.ST4Client.Processor.ItemsInformation.NodeItem.DeleteLink(idLong);
			}
			catch(Exception exc)
			{
				Log.Error(this.GetType(), string.Format("Line {0} Position {1}", reader.LineNumber, reader.LinePosition), exc);
				throw new ConfigurationException("IS1511", exc.Message);
			}
		}
		#endregion

		#region deleteDataValue
		/// <summary>
		/// Deletes a dataValue from every data item, because its owner is not tracked here.
		/// </summary>
		private void deleteDataValue(XmlTextReader reader)
		{
			string id = null;

			while(reader.MoveToNextAttribute())
			{
				switch(reader.Name)
				{
					case Id:
						id = reader.Value;
						break;
					default:
						Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("unknownattribute", reader.Name, DeleteDataValue, reader.LineNumber, reader.LinePosition));
						break;
				}
			}

			if(id == null)
			{
				Log.Error(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("dataclassincorrect",DeleteDataValue, Id, id, null, null, null, null, reader.LineNumber, reader.LinePosition));
				return;
			}

			try
			{
				long idLong = long.Parse(id);

				foreach(IDataItem item in this.ST4Client.Processor.ItemsInformation.DataItems)
					item.DeleteDataValue(idLong);
			}
			catch(Exception exc)
			{
				Log.Error(this.GetType(), string.Format("Line {0} Position {1}", reader.LineNumber, reader.LinePosition), exc);
				throw new ConfigurationException("IS1515", exc.Message, "DataValue");
			}
		}
		#endregion

		#region deleteValuePrimitive
		/// <summary>
		/// Deletes a value primitive from every data item, using the same broadcast as
		/// deleteDataValue.
		/// </summary>
		private void deleteValuePrimitive(XmlTextReader reader)
		{
			string id = null;

			while(reader.MoveToNextAttribute())
			{
				switch(reader.Name)
				{
					case Id:
						id = reader.Value;
						break;
					default:
						Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("unknownattribute", reader.Name, DeleteValuePrimitive, reader.LineNumber, reader.LinePosition));
						break;
				}
			}

			if(id == null)
			{
				Log.Error(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("dataclassincorrect",DeleteValuePrimitive, Id, id, null, null, null, null, reader.LineNumber, reader.LinePosition));
				return;
			}

			try
			{
				long idLong = long.Parse(id);

				foreach(IDataItem item in this.ST4Client.Processor.ItemsInformation.DataItems)
					item.DeleteValuePrimitive(idLong);
			}
			catch(Exception exc)
			{
				Log.Error(this.GetType(), string.Format("Line {0} Position {1}", reader.LineNumber, reader.LinePosition), exc);
				throw new ConfigurationException("IS1510", exc.Message, "ValuePrimitive");
			}
		}
		#endregion
		#region deleteNodeDataValueRelation
		/// <summary>
		/// Removes the relation between a node and a dataValue in every data item; both attributes
		/// are required.
		/// </summary>
		private void deleteNodeDataValueRelation(XmlTextReader reader)
		{
			string node = null, dataValue = null;

			while(reader.MoveToNextAttribute())
			{
				switch(reader.Name)
				{
					case Node:
						node = reader.Value;
						break;
					case DataValue:
						dataValue = reader.Value;
						break;
					default:
						Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("unknownattribute", reader.Name, DeleteNodeDataValueRelation, reader.LineNumber, reader.LinePosition));
						break;
				}
			}

			if(node == null || dataValue == null)
			{
				Log.Error(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("dataclassincorrect",DeleteNodeDataValueRelation, Node, node, DataValue, dataValue, null, null, reader.LineNumber, reader.LinePosition));
				return;
			}

			try
			{
				long nodeLong = long.Parse(node), dataValueLong = long.Parse(dataValue);

				// The argument order differs from the attribute order: the dataValue id comes
				// first and the node id second.
				foreach(IDataItem item in this.ST4Client.Processor.ItemsInformation.DataItems)
					item.DeleteNodeDataValueRelation(dataValueLong, nodeLong);
			}
			catch(Exception exc)
			{
				Log.Error(this.GetType(), string.Format("Line {0} Position {1}", reader.LineNumber, reader.LinePosition), exc);
				throw new ConfigurationException("IS1517", exc.Message);
			}
		}
		#endregion

		#region deleteDataValueValuePrimitiveRelation
		/// <summary>
		/// Removes the relation between a dataValue and a value primitive in every data item; both
		/// attributes are required.
		/// </summary>
		private void deleteDataValueValuePrimitiveRelation(XmlTextReader reader)
		{
			string valuePrimitive = null, dataValue = null;

			while(reader.MoveToNextAttribute())
			{
				switch(reader.Name)
				{
					case ValuePrimitive:
						valuePrimitive = reader.Value;
						break;
					case DataValue:
						dataValue = reader.Value;
						break;
					default:
						Log.Warn(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("unknownattribute", reader.Name, DeleteNodeDataValueRelation, reader.LineNumber, reader.LinePosition));
						break;
				}
			}

			if(valuePrimitive == null || dataValue == null)
			{
				Log.Error(this.GetType(), ST4Client.Processor.ItemsInformation.GetRowMessage("dataclassincorrect",DeleteDataValueValuePrimitiveRelation, ValuePrimitive, valuePrimitive, DataValue, dataValue, null, null, reader.LineNumber, reader.LinePosition));
				return;
			}

			try
			{
				long valuePrimitiveLong = long.Parse(valuePrimitive), dataValueLong = long.Parse(dataValue);

				// The store call takes the dataValue id first, then the value primitive id.
				foreach(IDataItem item in this.ST4Client.Processor.ItemsInformation.DataItems)
					item.DeleteDvVpRelation(dataValueLong, valuePrimitiveLong);
			}
			catch(Exception exc)
			{
				Log.Error(this.GetType(), string.Format("Line {0} Position {1}", reader.LineNumber, reader.LinePosition), exc);
				throw new ConfigurationException("IS1517", exc.Message);
			}
		}
		#endregion
	}
}
