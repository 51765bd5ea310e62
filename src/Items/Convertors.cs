/*
 * Convertors turn a value primitive into the value stored in the index and report the database
 * type and size of its column. TypeConvertor serves one primitive type through a given accessor.
 * DefaultConvertor accepts every primitive outside the history, dictionary and selection families
 * and turns its Value into text.
 */
namespace SCHEMA.ST4.Index.Core.Items {
  using System;
  using System.Data;
  using System.Globalization;
  using System.Reflection;
  using SCHEMA.ST4.Core;
  using SCHEMA.ST4.Core.Data;

  /// <summary>
  /// Convertor for the leaf value primitives of type T; it converts a primitive to its value.
  /// </summary>
  internal class TypeConvertor<T> : BaseConvertor where T : ValuePrimitive {
    private readonly Func<T, object> getValue;
    private readonly int dbType;
    private readonly int dbSize;

    public TypeConvertor(Func<T, object> getValue, DbType dbType, int dbSize) {
      this.getValue = getValue;
      this.dbType = (int)dbType;
      this.dbSize = dbSize;
    }

    public override object Convert(ValuePrimitive primitive) {
      // The cast throws for a primitive that is not a T, so check BelongToThisConvertor first.
      return getValue((T)primitive);
    }

    public override bool BelongToThisConvertor(ValuePrimitive primitive) {
      return primitive is T;
    }

    public override bool BelongToThisConvertor(Id id) {
      // This is an exact type match, so an id owned by a subclass of T does not belong here. The
      // primitive check above uses is, which also accepts subclasses.
      return id.OwnerType == typeof(T);
    }

    public override int DBType {
      get { return dbType; }
    }

    public override int DBSize {
      get { return dbSize; }
    }
  }

  /// <summary>
  /// Convertor of the default item: it accepts every leaf value primitive (any but history,
  /// dictionary and selection) and converts it to a string.
  /// </summary>
  internal class DefaultConvertor : BaseConvertor {
    public override object Convert(ValuePrimitive primitive) {
      // Reads a public Value property by reflection, and a type without one gives null. Byte
      // arrays become Base64. Formattable values use the invariant culture, so a double 1.5 gives
      // "1.5" whatever the thread culture.
      PropertyInfo property = primitive.GetType().GetProperty("Value");
      object value = property == null ? null : property.GetValue(primitive, null);
      if (value is byte[]) return System.Convert.ToBase64String((byte[])value);
      if (value is IFormattable) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
      return value == null ? null : value.ToString();
    }

    public override bool BelongToThisConvertor(ValuePrimitive primitive) {
      return primitive != null && isLeaf(primitive.GetType());
    }

    public override bool BelongToThisConvertor(Id id) {
      return id.OwnerType != null && typeof(ValuePrimitive).IsAssignableFrom(id.OwnerType) && isLeaf(id.OwnerType);
    }

    public override int DBType {
      // The column is always a string, matching Convert's output.
      get { return (int)DbType.String; }
    }

    public override int DBSize {
      get { return 0; }
    }

    private static bool isLeaf(Type type) {
      return !typeof(HistoryValuePrimitive).IsAssignableFrom(type) && !typeof(DictionaryValuePrimitive).IsAssignableFrom(type)
        && !typeof(SelectionValuePrimitive).IsAssignableFrom(type);
    }
  }
}
