// Stand-in for the application server's value primitives (SCHEMA.ST4.Core.Data) and value
// conditions (SCHEMA.ST4.Core): the typed content of data values and the kinds of data classes.
using System;

namespace SCHEMA.ST4.Core
{
	/// <summary>
	/// The kind of value a data class admits.
	/// </summary>
	[Serializable]
	public abstract class ValueCondition
	{
		internal static ValueCondition ForKind(string kind)
		{
			switch (kind)
			{
				case "String": return new StringValueCondition();
				case "Text": return new TextValueCondition();
				case "Binary": return new StreamValueCondition();
				case "Int32": return new Int32Condition();
				case "Double": return new DoubleCondition();
				case "Decimal": return new DecimalCondition();
				case "DateTime": return new DateTimeCondition();
				case "Xml": return new XmlValueCondition();
				case "History": return new HistoryValueCondition();
				case "Dictionary": return new DictionaryValueCondition();
				case "Selection": return new SelectionValueCondition();
				default: throw new ArgumentException("Unknown value kind " + kind);
			}
		}
	}

	/// <summary>Admits single-line strings.</summary>
	[Serializable] public class StringValueCondition : ValueCondition { }

	/// <summary>Admits texts.</summary>
	[Serializable] public class TextValueCondition : ValueCondition { }

	/// <summary>Admits binary content.</summary>
	[Serializable] public class StreamValueCondition : ValueCondition { }

	/// <summary>Admits 32-bit integers.</summary>
	[Serializable] public class Int32Condition : ValueCondition { }

	/// <summary>Admits floating-point numbers.</summary>
	[Serializable] public class DoubleCondition : ValueCondition { }

	/// <summary>Admits decimal numbers.</summary>
	[Serializable] public class DecimalCondition : ValueCondition { }

	/// <summary>Admits points in time.</summary>
	[Serializable] public class DateTimeCondition : ValueCondition { }

	/// <summary>Admits XML fragments.</summary>
	[Serializable] public class XmlValueCondition : ValueCondition { }

	/// <summary>Admits histories of values.</summary>
	[Serializable] public class HistoryValueCondition : ValueCondition { }

	/// <summary>Admits values by key.</summary>
	[Serializable] public class DictionaryValueCondition : ValueCondition { }

	/// <summary>Admits selections of values.</summary>
	[Serializable] public class SelectionValueCondition : ValueCondition { }
}

namespace SCHEMA.ST4.Core.Data
{
	/// <summary>
	/// A single-line string.
	/// </summary>
	public sealed class StringValuePrimitive : ValuePrimitive
	{
		private StringValuePrimitive() { }

		public string Value { get { return (string)PrimitiveData.Value; } }
	}

	/// <summary>
	/// A text; its characters are read through the session's object cache, or its connection.
	/// </summary>
	public sealed class TextValuePrimitive : ValuePrimitive
	{
		private string value;

		private TextValuePrimitive() { }

		public string Value
		{
			get
			{
				if (value == null) value = new string(ObjectStore.ReadChars(Id, (int)PrimitiveData.Length, session));
				return value;
			}
		}
	}

	/// <summary>
	/// Binary content; its bytes are read through the session's object cache, or its connection.
	/// </summary>
	public sealed class StreamValuePrimitive : ValuePrimitive
	{
		private byte[] value;

		private StreamValuePrimitive() { }

		public byte[] Value
		{
			get
			{
				if (value == null) value = ObjectStore.ReadBytes(Id, (int)PrimitiveData.Length, session);
				return value;
			}
		}
	}

	/// <summary>
	/// A 32-bit integer.
	/// </summary>
	public sealed class Int32ValuePrimitive : ValuePrimitive
	{
		private Int32ValuePrimitive() { }

		public int Value { get { return (int)PrimitiveData.Value; } }
	}

	/// <summary>
	/// A floating-point number.
	/// </summary>
	public sealed class DoubleValuePrimitive : ValuePrimitive
	{
		private DoubleValuePrimitive() { }

		public double Value { get { return (double)PrimitiveData.Value; } }
	}

	/// <summary>
	/// A decimal number.
	/// </summary>
	public sealed class DecimalValuePrimitive : ValuePrimitive
	{
		private DecimalValuePrimitive() { }

		public decimal Value { get { return (decimal)PrimitiveData.Value; } }
	}

	/// <summary>
	/// A point in time.
	/// </summary>
	public sealed class DateTimeValuePrimitive : ValuePrimitive
	{
		private DateTimeValuePrimitive() { }

		public DateTime Value { get { return (DateTime)PrimitiveData.Value; } }
	}

	/// <summary>
	/// An XML fragment, as text.
	/// </summary>
	public sealed class XmlValuePrimitive : ValuePrimitive
	{
		private XmlValuePrimitive() { }

		public string Value { get { return (string)PrimitiveData.Value; } }
	}

	/// <summary>
	/// The successive data values of a history; the last one is the current.
	/// </summary>
	public sealed class HistoryValuePrimitive : ValuePrimitive
	{
		private HistoryValuePrimitive() { }

		public DataValue[] Values { get { return ResolveAll<DataValue>(PrimitiveData.Values); } }

		public DataValue LatestValue
		{
			get
			{
				Id[] values = PrimitiveData.Values;
				return values.Length == 0 ? null : Resolve<DataValue>(values[values.Length - 1]);
			}
		}
	}

	/// <summary>
	/// Data values by key.
	/// </summary>
	public sealed class DictionaryValuePrimitive : ValuePrimitive
	{
		private DictionaryValuePrimitive() { }

		public string[] Keys { get { return (string[])PrimitiveData.Keys.Clone(); } }

		public DataValue[] Values { get { return ResolveAll<DataValue>(PrimitiveData.Values); } }

		/// <summary>
		/// The value stored under the key; null when there is none.
		/// </summary>
		public DataValue this[string key]
		{
			get
			{
				int index = Array.IndexOf(PrimitiveData.Keys, key);
				return index < 0 ? null : Resolve<DataValue>(PrimitiveData.Values[index]);
			}
		}
	}

	/// <summary>
	/// The data values selected.
	/// </summary>
	public sealed class SelectionValuePrimitive : ValuePrimitive
	{
		private SelectionValuePrimitive() { }

		public DataValue[] SelectedItems { get { return ResolveAll<DataValue>(PrimitiveData.Values); } }
	}
}
