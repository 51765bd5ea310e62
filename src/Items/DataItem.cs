namespace SCHEMA.ST4.Index.Core.Items {
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.IO;
  using SCHEMA.ST4.Core;

  /// <summary>
  /// Keeps the value primitives of one data type in a table of its own (vp_ and the type name)
  /// with a value column of that type. Data classes, data values, node-value relations, value
  /// relations and custom values are in tables shared by all data items, owned by the default
  /// item, so that each item reaches every data value.
  /// </summary>
  internal class DataItem : SqliteItem, IDataItem {
    private readonly DataTypes dataType;
    private readonly ITypeConvert convertor;
    private readonly bool isDefault;
    private readonly string tableName;

    // The data type of each stored value primitive, read from the tables of all data items.
    private static readonly string storedTypes = string.Join(" UNION ALL ", Array.ConvertAll((DataTypes[])Enum.GetValues(typeof(DataTypes)),
      t => "SELECT " + (int)t + " AS datatype, id FROM " + valuesTable(t)));

    public DataItem(ItemsFactory factory, DataTypes dataType, ITypeConvert convertor, bool isDefault)
      : base(factory, dataType.ToString()) {
      this.dataType = dataType;
      this.convertor = convertor;
      this.isDefault = isDefault;
      tableName = valuesTable(dataType);
      table(tableName, "id INTEGER PRIMARY KEY, modified INTEGER NOT NULL, created INTEGER NOT NULL, aspect INTEGER NOT NULL DEFAULT 0, "
        + "value " + columnType());
      if (dataType != DataTypes.Binary && dataType != DataTypes.Text && dataType != DataTypes.Xml)
        index(tableName + "_value", tableName, "value");
      if (isDefault) {
        table("dataclass", "id INTEGER PRIMARY KEY, name TEXT, datatype INTEGER NOT NULL, isnodevalue INTEGER NOT NULL");
        table("datavalue", "id INTEGER PRIMARY KEY, dataclass INTEGER NOT NULL, node INTEGER, link INTEGER, linkclass INTEGER");
        table("nodedatavalue", "node INTEGER NOT NULL, datavalue INTEGER NOT NULL, PRIMARY KEY (node, datavalue)");
        table("datavaluevp", "valueprimitive INTEGER NOT NULL, datavalue INTEGER NOT NULL, aspect INTEGER NOT NULL DEFAULT 0, "
          + "PRIMARY KEY (valueprimitive, datavalue)");
        table("customvalue", "datavalue INTEGER NOT NULL, valueprimitive INTEGER NOT NULL, custom TEXT, PRIMARY KEY (datavalue, valueprimitive)");
        index("dataclass_datatype", "dataclass", "datatype");
        index("datavalue_dataclass", "datavalue", "dataclass");
        index("nodedatavalue_datavalue", "nodedatavalue", "datavalue");
        index("datavaluevp_datavalue", "datavaluevp", "datavalue");
      }
    }

    /// <summary>
    /// The convertor for the value primitives of this item.
    /// </summary>
    public ITypeConvert Convertor {
      get { return convertor; }
    }

    /// <summary>
    /// True for the item that accepts every leaf value primitive.
    /// </summary>
    public bool IsDefault {
      get { return isDefault; }
    }

    /// <summary>
    /// The data type of the value primitives this item stores.
    /// </summary>
    public DataTypes DataType {
      get { return dataType; }
    }

    /// <summary>
    /// Gathers statistics on the item's tables.
    /// </summary>
    public void Optimize() {
      analyze();
    }

    /// <summary>
    /// Removes the relation between the node and the data value.
    /// </summary>
    public void DeleteNodeDataValueRelation(long dataValueId, long dataStorageId) {
      execute("DELETE FROM nodedatavalue WHERE datavalue = @p0 AND node = @p1", dataValueId, dataStorageId);
    }

    /// <summary>
    /// Stores the value primitive with its value (a Stream is stored as its bytes).
    /// </summary>
    public void SaveValuePrimitive(long id, long modified, long created, object data, long aspect) {
      execute("INSERT OR REPLACE INTO " + tableName + " (id, modified, created, aspect, value) VALUES (@p0, @p1, @p2, @p3, @p4)",
        id, modified, created, aspect, column(data));
    }

    /// <summary>
    /// Deletes the value primitive and its value relations; id 0 names no value primitive and
    /// deletes nothing.
    /// </summary>
    public int DeleteValuePrimitive(long valuePrimitiveId) {
      if (valuePrimitiveId == 0) return 0;
      execute("DELETE FROM datavaluevp WHERE valueprimitive = @p0", valuePrimitiveId);
      return execute("DELETE FROM " + tableName + " WHERE id = @p0", valuePrimitiveId);
    }

    /// <summary>
    /// Deletes the data value with its node-value relations, value relations and custom values;
    /// id 0 names no data value and deletes nothing.
    /// </summary>
    public void DeleteDataValue(long dataValue) {
      if (dataValue == 0) return;
      foreach (string sql in new string[] { "DELETE FROM nodedatavalue WHERE datavalue = @p0", "DELETE FROM datavaluevp WHERE datavalue = @p0",
                                            "DELETE FROM customvalue WHERE datavalue = @p0", "DELETE FROM datavalue WHERE id = @p0" })
        execute(sql, dataValue);
    }

    /// <summary>
    /// Replaces the value and the modified stamp of the value primitive.
    /// </summary>
    public void Update(long id, long modified, object data) {
      execute("UPDATE " + tableName + " SET modified = @p1, value = @p2 WHERE id = @p0", id, modified, column(data));
    }

    /// <summary>
    /// True if the data class is stored as one of this item's type.
    /// </summary>
    public bool ContainsDataClass(long dataClassId) {
      return exists("SELECT 1 FROM dataclass WHERE id = @p0 AND datatype = @p1", dataClassId, (int)dataType);
    }

    /// <summary>
    /// Renames the data class if it is one of this item's type.
    /// </summary>
    public void UpdateDataClass(long dataClassId, string name) {
      execute("UPDATE dataclass SET name = @p1 WHERE id = @p0 AND datatype = @p2", dataClassId, name, (int)dataType);
    }

    /// <summary>
    /// Relates the data value to the node.
    /// </summary>
    public void SaveNodeDataValueRelation(long nodeId, long dataValueId) {
      execute("INSERT OR IGNORE INTO nodedatavalue (node, datavalue) VALUES (@p0, @p1)", nodeId, dataValueId);
    }

    /// <summary>
    /// Stores the data value of a node; its data class is recorded as one of this item's type
    /// unless it is known already.
    /// </summary>
    public void SaveNodeDataValue(long id, long dataClassId, string dataClassName) {
      execute("INSERT INTO datavalue (id, dataclass) VALUES (@p0, @p1) ON CONFLICT (id) DO UPDATE SET dataclass = excluded.dataclass",
        id, dataClassId);
      recordDataClass(dataClassId, dataClassName, true, id);
    }

    /// <summary>
    /// Stores the data value of a link with the link's source node, the link and its class.
    /// </summary>
    public void SaveLinkDataValue(long nodeId, long dataValueId, long dataClassId, string dataClassName, long linkId, long linkClassId, string linkClassName) {
      execute("INSERT OR REPLACE INTO datavalue (id, dataclass, node, link, linkclass) VALUES (@p0, @p1, @p2, @p3, @p4)",
        dataValueId, dataClassId, nodeId, linkId, linkClassId);
      recordDataClass(dataClassId, dataClassName, false, dataValueId);
    }

    /// <summary>
    /// Relates the value primitive to the data value.
    /// </summary>
    public void SaveDvVpRelation(long valuePrimitiveId, long dataValueId, long aspectId) {
      execute("INSERT OR REPLACE INTO datavaluevp (valueprimitive, datavalue, aspect) VALUES (@p0, @p1, @p2)",
        valuePrimitiveId, dataValueId, aspectId);
    }

    /// <summary>
    /// Removes all value relations of the data value.
    /// </summary>
    public void DeleteDvVpRelation(long dataValueId) {
      execute("DELETE FROM datavaluevp WHERE datavalue = @p0", dataValueId);
    }

    /// <summary>
    /// Removes the relation between the data value and the value primitive.
    /// </summary>
    public void DeleteDvVpRelation(long dataValueId, long valuePrimitiveId) {
      execute("DELETE FROM datavaluevp WHERE datavalue = @p0 AND valueprimitive = @p1", dataValueId, valuePrimitiveId);
    }

    /// <summary>
    /// Ids of the nodes related to the data value.
    /// </summary>
    public Ids LoadNodes(long dataValueId) {
      Ids nodes = new Ids();
      read("SELECT node FROM nodedatavalue WHERE datavalue = @p0", r => nodes.Add(new Id(r.GetInt64(0))), dataValueId);
      return nodes;
    }

    /// <summary>
    /// The stored modified stamp of the value primitive, or -1 when it is not stored.
    /// </summary>
    public long ContainsValuePrimitive(long valuePriitiveId) {
      object modified = scalar("SELECT modified FROM " + tableName + " WHERE id = @p0", valuePriitiveId);
      return modified == null ? -1 : Convert.ToInt64(modified);
    }

    /// <summary>
    /// True if the data value is stored.
    /// </summary>
    public bool ContainsDataValue(long dataValueId) {
      return exists("SELECT 1 FROM datavalue WHERE id = @p0", dataValueId);
    }

    /// <summary>
    /// Stores the custom value of the data value (and value primitive, 0 for none).
    /// </summary>
    public void AddCustom(long dataValueId, long valuePrimitiveId, string custom) {
      execute("INSERT OR REPLACE INTO customvalue (datavalue, valueprimitive, custom) VALUES (@p0, @p1, @p2)",
        dataValueId, valuePrimitiveId, custom);
    }

    /// <summary>
    /// Stores the data class as one of this item's type.
    /// </summary>
    public void AddDataClass(long id, string name, bool isNodeValue) {
      execute("INSERT OR REPLACE INTO dataclass (id, name, datatype, isnodevalue) VALUES (@p0, @p1, @p2, @p3)",
        id, name, (int)dataType, isNodeValue ? 1 : 0);
    }

    /// <summary>
    /// Ids of the data classes of this item's type.
    /// </summary>
    public long[] DataClasses {
      get {
        List<long> ids = new List<long>();
        read("SELECT id FROM dataclass WHERE datatype = @p0", r => ids.Add(r.GetInt64(0)), (int)dataType);
        return ids.ToArray();
      }
    }

    /// <summary>
    /// Deletes the data class if it is one of this item's type.
    /// </summary>
    public void DeleteDataClass(long id) {
      execute("DELETE FROM dataclass WHERE id = @p0 AND datatype = @p1", id, (int)dataType);
    }

    // A new data class takes the type of the table that holds the value primitives related to the
    // data value: those of a value polled in are stored before the default item saves the value.
    private void recordDataClass(long id, string name, bool isNodeValue, long dataValueId) {
      execute("INSERT OR IGNORE INTO dataclass (id, name, datatype, isnodevalue) VALUES (@p0, @p1, COALESCE((SELECT datatype FROM ("
        + storedTypes + ") WHERE id IN (SELECT valueprimitive FROM datavaluevp WHERE datavalue = @p4)), @p2), @p3)",
        id, name, (int)dataType, isNodeValue ? 1 : 0, dataValueId);
    }

    private static string valuesTable(DataTypes type) {
      return "vp_" + type.ToString().ToLowerInvariant();
    }

    private object column(object data) {
      Stream stream = data as Stream;
      if (stream != null) {
        MemoryStream bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return bytes.ToArray();
      }
      if (data != null && (dataType == DataTypes.String || dataType == DataTypes.Text || dataType == DataTypes.Xml))
        return Convert.ToString(data, CultureInfo.InvariantCulture);
      return data;
    }

    private string columnType() {
      switch (dataType) {
        case DataTypes.Binary: return "BLOB";
        case DataTypes.Int32: return "INTEGER";
        case DataTypes.Double: return "REAL";
        case DataTypes.DateTime: return "DATETIME";
        case DataTypes.Decimal: return "DECIMAL";
        default: return "TEXT";
      }
    }
  }
}
