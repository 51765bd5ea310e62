namespace SCHEMA.ST4.Index.Core.Items {
  using System;
  using System.Collections;
  using System.Configuration;
  using System.Data;
  using System.IO;
  using Mono.Data.Sqlite;
  using SCHEMA.ST4.Core.Data;
  using Server;

  /// <summary>
  /// Creates the items that keep the index in one SQLite database and owns the connection they
  /// share. The database file is the application setting "indexDatabase", by default "index.db"
  /// in the current directory.
  /// </summary>
  public class ItemsFactory : IItemsFactory {
    private readonly ItemsInformation information;
    private readonly string databaseFile;
    private readonly object gate = new object();
    private SqliteConnection connection;
    private VersionItem versionItem;

    /// <summary>
    /// Statements of all items collected while Client.Writer is set, in the order they were made.
    /// </summary>
    private readonly ArrayList collected = new ArrayList();

    /// <summary>
    /// Keeps the information for the commands; the database is opened on first use.
    /// </summary>
    public ItemsFactory(ItemsInformation information) {
      this.information = information;
      databaseFile = Path.GetFullPath(ConfigurationManager.AppSettings["indexDatabase"] ?? "index.db");
    }

    /// <summary>
    /// The node item, holding nodes and links.
    /// </summary>
    public INodeItem CreateNodeItem(ItemsInformation information) {
      return new NodeItem(this);
    }

    /// <summary>
    /// The link class item.
    /// </summary>
    public ILinkClassItem CreateLinkClassItem(ItemsInformation information) {
      return new LinkClassItem(this);
    }

    /// <summary>
    /// One data item for each DataTypes member. Text is the default and comes last, so that a
    /// data value is given to the item of its own type before the default claims it.
    /// </summary>
    public IDataItem[] CreateDataItems(ItemsInformation information) {
      return new IDataItem[] {
        new DataItem(this, DataTypes.String, new TypeConvertor<StringValuePrimitive>(p => p.Value, DbType.String, 255), false),
        new DataItem(this, DataTypes.Binary, new TypeConvertor<StreamValuePrimitive>(p => p.Value == null ? null : new MemoryStream(p.Value), DbType.Binary, 0), false),
        new DataItem(this, DataTypes.Int32, new TypeConvertor<Int32ValuePrimitive>(p => p.Value, DbType.Int32, 4), false),
        new DataItem(this, DataTypes.Double, new TypeConvertor<DoubleValuePrimitive>(p => p.Value, DbType.Double, 8), false),
        new DataItem(this, DataTypes.DateTime, new TypeConvertor<DateTimeValuePrimitive>(p => p.Value, DbType.DateTime, 8), false),
        new DataItem(this, DataTypes.Decimal, new TypeConvertor<DecimalValuePrimitive>(p => p.Value, DbType.Decimal, 16), false),
        new DataItem(this, DataTypes.Xml, new TypeConvertor<XmlValuePrimitive>(p => p.Value, DbType.Xml, 0), false),
        new DataItem(this, DataTypes.Text, new DefaultConvertor(), true),
      };
    }

    /// <summary>
    /// The version item.
    /// </summary>
    public IVersionItem CreateVersionItem(ItemsInformation information) {
      return versionItem = new VersionItem(this);
    }

    /// <summary>
    /// The query processor handed to the index server's connection.
    /// </summary>
    public IQueryProcessor CreateQueryProcessor(Processor processor) {
      return new QueryProcessor(processor);
    }

    /// <summary>
    /// Adds the commands "create" (c) and "drop" (d).
    /// </summary>
    public void ProcessCommands(CommandEntries commands) {
      commands.Add(new DatabaseCommand(information, "create", "c", true));
      commands.Add(new DatabaseCommand(information, "drop", "d", false));
    }

    /// <summary>
    /// Opens the database.
    /// </summary>
    public void Prepare(ItemsInformation information) {
      open();
    }

    /// <summary>
    /// The newest version the version item holds: the last indexed one or a newer recorded one.
    /// </summary>
    public long MaxVersion {
      get { return versionItem == null ? 0 : Math.Max(versionItem.MaxVersion, versionItem.NewestRecorded); }
    }

    /// <summary>
    /// Runs a statement, or collects it while Client.Writer is set; returns the rows it changed
    /// (0 when collected).
    /// </summary>
    internal int Execute(string sql, object[] values) {
      Statement statement = new Statement(sql, values);
      if (Client.Client.Writer != null) {
        lock (collected) collected.Add(statement);
        return 0;
      }
      return Run(statement);
    }

    /// <summary>
    /// Runs a statement against the database.
    /// </summary>
    internal int Run(Statement statement) {
      lock (gate) {
        using (SqliteCommand command = create(statement)) return command.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Writes a statement to the writer, or runs it when there is none.
    /// </summary>
    internal void Write(TextWriter writer, string sql) {
      if (writer != null) writer.WriteLine(sql + ";");
      else Run(new Statement(sql, new object[0]));
    }

    /// <summary>
    /// The first column of the first row, or null.
    /// </summary>
    internal object Scalar(string sql, object[] values) {
      lock (gate) {
        using (SqliteCommand command = create(new Statement(sql, values))) {
          object result = command.ExecuteScalar();
          return result is DBNull ? null : result;
        }
      }
    }

    /// <summary>
    /// Calls row for each row the query returns.
    /// </summary>
    internal void Read(string sql, Action<IDataRecord> row, object[] values) {
      lock (gate) {
        using (SqliteCommand command = create(new Statement(sql, values)))
        using (SqliteDataReader reader = command.ExecuteReader()) {
          while (reader.Read()) row(reader);
        }
      }
    }

    /// <summary>
    /// Hands out the statements collected so far and forgets them.
    /// </summary>
    internal ArrayList TakeCollected() {
      lock (collected) {
        ArrayList result = new ArrayList(collected);
        collected.Clear();
        return result;
      }
    }

    /// <summary>
    /// Writes the statements to Client.Writer when it is set, otherwise runs them.
    /// </summary>
    internal void InsertIntoDb(ArrayList statements) {
      TextWriter writer = Client.Client.Writer;
      foreach (Statement statement in statements) {
        if (writer != null) writer.WriteLine(statement + ";");
        else Run(statement);
      }
    }

    private SqliteCommand create(Statement statement) {
      SqliteCommand command = new SqliteCommand(statement.Sql, open());
      for (int i = 0; i < statement.Values.Length; i++)
        command.Parameters.Add(new SqliteParameter("@p" + i, statement.Values[i] ?? DBNull.Value));
      return command;
    }

    private SqliteConnection open() {
      lock (gate) {
        if (connection == null) {
          SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
          builder.DataSource = databaseFile;
          SqliteConnection opened = new SqliteConnection(builder.ToString());
          opened.Open();
          foreach (string pragma in new string[] { "PRAGMA journal_mode=WAL", "PRAGMA synchronous=NORMAL" })
            using (SqliteCommand command = new SqliteCommand(pragma, opened)) command.ExecuteNonQuery();
          connection = opened;
        }
        return connection;
      }
    }
  }
}
