namespace SCHEMA.ST4.Index.Core.Items {
  using System;
  using System.Globalization;
  using System.Text;
  using System.Text.RegularExpressions;

  /// <summary>
  /// One SQL statement whose values are bound to the parameters @p0, @p1, ... in order.
  /// </summary>
  internal class Statement {
    public readonly string Sql;
    public readonly object[] Values;

    public Statement(string sql, object[] values) {
      Sql = sql;
      Values = values ?? new object[0];
    }

    /// <summary>
    /// The statement with its values written as SQL literals, for a script file.
    /// </summary>
    public override string ToString() {
      return Regex.Replace(Sql, @"@p(\d+)", m => literal(Values[int.Parse(m.Groups[1].Value)]));
    }

    private static string literal(object value) {
      if (value == null || value is DBNull) return "NULL";
      if (value is string) return "'" + ((string)value).Replace("'", "''") + "'";
      if (value is DateTime) return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + "'";
      if (value is bool) return (bool)value ? "1" : "0";
      if (value is byte[]) {
        StringBuilder hex = new StringBuilder("X'");
        foreach (byte b in (byte[])value) hex.Append(b.ToString("X2"));
        return hex.Append("'").ToString();
      }
      if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
      if (value is IFormattable) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
      return "'" + value.ToString().Replace("'", "''") + "'";
    }
  }
}
