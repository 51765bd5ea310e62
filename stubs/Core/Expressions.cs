// Stand-in for the application server's path expressions (SCHEMA.ST4.Core.Path.Expressions):
// XPath expressions evaluated over an XML view of the schema's classes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Xml.XPath;

namespace SCHEMA.ST4.Core.Path.Expressions
{
	/// <summary>
	/// A path expression: XPath 1.0 over this view of the schema, with the schema element as
	/// context node:
	/// <code><![CDATA[
	/// <schema>
	///   <nodeClass id="0" name="Node"/>
	///   <linkClass id="1" name="chapter"/>
	///   <dataClass id="3" name="title" kind="String"/>
	/// </schema>
	/// ]]></code>
	/// For example //linkClass[@name='chapter'] or dataClass[@kind='Binary' or starts-with(@name, 'x')].
	/// Selected elements stand for their classes; other nodes in a result are left out.
	/// </summary>
	public class Expression
	{
		private readonly string text;
		private readonly XPathExpression compiled;

		private Expression(string text, XPathExpression compiled)
		{
			this.text = text;
			this.compiled = compiled;
		}

		/// <summary>
		/// Compiles the text; a malformed expression throws an XPathException.
		/// </summary>
		public static Expression Parse(string text)
		{
			if (text == null) throw new ArgumentNullException("text");
			return new Expression(text, XPathExpression.Compile(text));
		}

		public ExpressionValue CalculateValue(ExpressionContext context)
		{
			Dictionary<long, StObject> objects = new Dictionary<long, StObject>();
			XmlDocument view = new XmlDocument();
			XmlElement schema = view.CreateElement("schema");
			view.AppendChild(schema);
			foreach (NodeClass c in context.Schema.NodeClasses) AddClass(schema, objects, "nodeClass", c, c.Name, null);
			foreach (LinkClass c in context.Schema.LinkClasses) AddClass(schema, objects, "linkClass", c, c.Name, null);
			foreach (DataClass c in context.Schema.DataClasses) AddClass(schema, objects, "dataClass", c, c.Name, c.Kind);

			object result = schema.CreateNavigator().Evaluate(compiled);
			XPathNodeIterator nodes = result as XPathNodeIterator;
			if (nodes == null) return new ExpressionValue(result, null);
			List<StObject> selected = new List<StObject>();
			foreach (XPathNavigator node in nodes)
			{
				StObject obj;
				long id;
				if (node.NodeType == XPathNodeType.Element
					&& long.TryParse(node.GetAttribute("id", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
					&& objects.TryGetValue(id, out obj))
					selected.Add(obj);
			}
			return new ExpressionValue(null, selected.ToArray());
		}

		private static void AddClass(XmlElement schema, Dictionary<long, StObject> objects, string name, StObject obj, string className, string kind)
		{
			XmlElement element = schema.OwnerDocument.CreateElement(name);
			element.SetAttribute("id", obj.Id.ToString());
			element.SetAttribute("name", className);
			if (kind != null) element.SetAttribute("kind", kind);
			schema.AppendChild(element);
			objects[obj.Id.GetValue()] = obj;
		}

		public override string ToString() { return text; }
	}

	/// <summary>
	/// What an expression is evaluated on: a context object and the schema.
	/// </summary>
	public class ExpressionContext
	{
		private readonly Schema contextObject;
		private readonly Schema schema;

		public ExpressionContext(Schema contextObject, Schema schema)
		{
			this.contextObject = contextObject;
			this.schema = schema;
		}

		public Schema ContextObject { get { return contextObject; } }

		public Schema Schema { get { return schema; } }
	}

	/// <summary>
	/// The result of an expression: a node set, or a string, number or boolean.
	/// </summary>
	public class ExpressionValue
	{
		private readonly object value;
		private readonly StObject[] nodeSet;

		internal ExpressionValue(object value, StObject[] nodeSet)
		{
			this.value = value;
			this.nodeSet = nodeSet;
		}

		public bool IsNodeSet { get { return nodeSet != null; } }

		/// <summary>
		/// The string, number or boolean result; null for a node set.
		/// </summary>
		public object Value { get { return value; } }

		/// <summary>
		/// The selected objects; throws when the expression gave no node set.
		/// </summary>
		public StObject[] GetNodeSet()
		{
			if (nodeSet == null) throw new InvalidOperationException("The expression gives a " + value.GetType().Name + ", not a node set.");
			return nodeSet;
		}
	}
}
