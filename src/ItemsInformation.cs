using System;
using System.Collections;
using System.Reflection;
using System.Resources;
using System.Runtime.Remoting;
using System.Xml;
using Siemens.Automation.ST4.Commons.Logging;
using SCHEMA.Commons.Configuration;
using SCHEMA.Commons.Logging;
using SCHEMA.ST4.Core;
using SCHEMA.ST4.Core.Path.Expressions;
using SCHEMA.ST4.Index.Core.Custom;
using SCHEMA.ST4.Index.Core.Items;
using SCHEMA.ST4.Index.Core.ProjectExceptions;
using SCHEMA.ST4.Index.Messages;

namespace SCHEMA.ST4.Index.Core {
  /// <summary>
  /// Info about indexing items
  /// </summary>
  [Serializable]
  public class ItemsInformation {
    /// <summary>
    /// Value of table index type parameter "normal"
    /// </summary>
    public const string TableIndexTypeParameterValueForSimpleIndex = "normal";
    /// <summary>
    /// Value of table index type parameter "unique"
    /// </summary>
    public const string TableIndexTypeParameterValueForUniqueIndex = "unique";
    /// <summary>
    /// Value of table index type parameter "fulltext"
    /// </summary>
    public const string TableIndexTypeParameterValueForFulltextIndex = "fulltext";

    /// <summary>
    /// class attribute name
    /// </summary>
    public const string ClassAttributeName  = "class";

    /// <summary>
    /// assembly attribute name
    /// </summary>
    public const string AssemblyAttributeName = "assembly";

    /// <summary>
    /// XPath to custom plugins
    /// </summary>
    public const string CustomPluginsXPath = "//plugins/customIndexing";
    /// <summary>
    /// XPath to init tool plugins
    /// </summary>
    public const string InitToolPluginsXPath = "//plugins/initialise";
    /// <summary>
    /// XPath to searching plugins
    /// </summary>
    public const string SearchingPluginsXPath = "//plugins/searching";

    [Configuration(XPath = "//fetch/@value")]
    public readonly int Fetch = 2;
    [Configuration(XPath = "//IndexServerInReadOnlyMode/@value")]
    public readonly bool IndexServerInReadOnlyMode = false;
    /// <summary>
    /// flag for saving unmodified values
    /// </summary>
    [Configuration(XPath = "//parameters/@saveOrigModified")]
    public readonly bool OrigModified = false;
    /// <summary>
    /// Denied link classes condition
    /// </summary>
    [Configuration(XPath = "//linkClasses/@denied")]
    public readonly string DeniedLinkClassesExpression;
    /// <summary>
    /// Allowed link classes condition
    /// </summary>
    [Configuration(XPath = "//linkClasses/@allowed")]
    public readonly string AllowedLinkClassesExpression;
    /// <summary>
    /// Denied data classes condition
    /// </summary>
    [Configuration(XPath = "//dataClasses/@denied")]
    public readonly string DeniedDataClassesExpression;
    /// <summary>
    /// Allowed data classes condition
    /// </summary>
    [Configuration(XPath = "//dataClasses/@allowed")]
    public readonly string AllowedDataClassesExpression;
    /// <summary>
    /// searching thread timeout
    /// </summary>
    [Configuration(XPath = "//searchParameters/@maxCommandTime")]
    public readonly TimeSpan SearchThreadTimeout = new TimeSpan(0, 5, 0);
    /// <summary>
    /// initialise library commands
    /// </summary>
    public readonly CommandEntry[] InitToolPlugins = null;
    /// <summary>
    /// searching plugins
    /// </summary>
    public readonly Hashtable SearchingPlugins = null;

    /// <summary>
    /// message storage
    /// </summary>
    private readonly ResourceManager resourceManager;
    /// <summary>
    /// max command execute time
    /// </summary>
    [Configuration(XPath = "//indexingParameters/@getDifferenceTimeout")]
    public readonly TimeSpan GetDifferenceTimeout = new TimeSpan(0, 0, 5);
    /// <summary>
    /// cache size
    /// </summary>
    [Configuration(XPath = "//cache/@object")]
    public readonly int CacheSize = 10000;
    /// <summary>
    /// Storage for callback db interval
    /// </summary>
    [Configuration(XPath = "//callBack/@value")]
    public readonly int NodeCallback = 100;
    /// <summary>
    /// difference count
    /// </summary>
    [Configuration(XPath = "//indexingParameters/@differenceCount")]
    public readonly int DifferenceCount = 500;
    /// <summary>
    /// max obtained objects per one difference table
    /// </summary>
    [Configuration(XPath = "//indexingParameters/@maxObtaindedObjects")]
    public readonly int MaxObtaindedObjects = 2000;
    /// <summary>
    /// cache for nodes
    /// </summary>
    [Configuration(XPath = "//cache/@node")]
    public readonly uint NodeCache = 0;
    /// <summary>
    /// directory with script files
    /// </summary>
    [Configuration(XPath = "//customScripting/@directory")]
    public readonly string ScriptDirectory = null;
    /// <summary>
    /// directory with indexed script files
    /// </summary>
    [Configuration(XPath = "//customScripting/@moveDirectory")]
    public readonly string IndexedScriptDirectory = null;
    /// <summary>
    /// filter for script files
    /// </summary>
    [Configuration(XPath = "//customScripting/@fileFilter")]
    public readonly string ScriptFilter = "*.xml";
    /// <summary>
    /// flag to try to process only plugins data
    /// </summary>
    [Configuration(XPath = "//indexingParameters/@onlyPlugins")]
    public readonly bool OnlyPlugins = false;
    /// <summary>
    /// Name of user for connection to application server or database
    /// </summary>
    [Configuration(XPath = "//connection/@user")]
    public readonly string User = null;
    /// <summary>
    /// Password for connection to application server or database
    /// </summary>
    [Configuration(XPath = "//connection/@password")]
    public readonly string Password = null;
    /// <summary>
    /// Encrypted Password for connection to application server or database
    /// </summary>
    [Configuration(XPath = "//connection/@encryptedPassword")]
    public readonly string EncryptedPassword = null;
    /// <summary>
    /// Assembly file name with class containing information about Application Server location
    /// </summary>
    [Configuration(XPath = "//connection/@assembly")]
    public readonly string ApplicationServerAssembly = null;
    /// <summary>
    /// Application Server class with information about its location
    /// </summary>
    [Configuration(XPath = "//connection/@class")]
    public readonly string ApplicationServerClass = null;
    /// <summary>
    /// Flag to know, if ApplicationServerClass will be used for local dll call 
    /// </summary>
    [Configuration(XPath = "//connection/@local")]
    public readonly bool ApplicationServerHostDll = false;
    /// <summary>
    /// Flag to try to store value of LinkClass
    /// </summary>
    [Configuration(XPath = "//link/@processDataValues")]
    public readonly bool ProcessLinkDataValues = false;
  
    /// <summary>
    /// Version, till version will be indexed
    /// </summary>
    [Configuration(XPath = "//version/@maxIndexed")]
    public readonly long IndexTillVerion = 9999999;
    /// <summary>
    /// Length of code string representing node position in tree
    /// </summary>
    public readonly int NodeCodeStringLength = 4;
    /// <summary>
    /// Maximum allowed depth of node tree
    /// </summary>
    public readonly int MaxNodeTreeDepth = 1000;
    /// <summary>
    /// factory dll name configuration property (<b>/factory/@assembly</b>)
    /// </summary>
    [Configuration(XPath = "//factory/@assembly", ExceptionType = typeof(ConfigurationException), ExceptionKey = "IS0010", Required = true)]
    string factoryAssembly = null;
    /// <summary>
    /// factory class full name configuration property (<b>/factory/@class</b>)
    /// </summary>
    [Configuration(XPath = "//factory/@class", ExceptionType = typeof(ConfigurationException), ExceptionKey = "IS0010", Required = true)]
    string factoryClass = null;
    /// <summary>
    /// Node item holding information about Nodes in table
    /// </summary>
    INodeItem nodeItem;
    /// <summary>
    /// custom indexing objects
    /// </summary>
    public readonly ICustomIndexing[] CustomPlugins = null;
    /// <summary>
    /// table collection
    /// </summary>
    private Hashtable tableCollection = null;
    /// <summary>
    /// table collection
    /// </summary>
    private Queue dataTables ;
    /// <summary>
    /// table collection
    /// </summary>
    private Queue dataTablesWithoutDefault;

    /// <summary>
    /// class storage for node fetch / iteration resolution
    /// </summary>
    public Ids deniedLinkClasses;

    /// <summary>
    /// class storage for node fetch / iteration resolution
    /// </summary>
    public Ids deniedDataClasses;

    /// <summary>
    /// class storage for node fetch / iteration resolution
    /// </summary>
    public Ids allowedDataClasses;

    /// <summary>
    /// class storage for node fetch / iteration resolution
    /// </summary>
    public Ids allowedLinkClasses;

    /// <summary>
    /// private variable to network modified
    /// </summary>
    private PropertyInfo getDataObject;
    /// <summary>
    /// private variable to network modified
    /// </summary>
    private FieldInfo getOrigModified;
    /// <summary>
    /// private variable to network modified
    /// </summary>
    private FieldInfo getModified;

    /// <summary>
    /// Version item holding information about Version in table
    /// </summary>
    public readonly IVersionItem VersionItem; 
    /// <summary>
    /// LinkClass item holding information about LinkClass in table
    /// </summary>
    public readonly ILinkClassItem LinkClassItem; 
    /// <summary>
    /// DataValue item holding information about DataValue in default table
    /// </summary>
    public readonly IDataItem DefaultItem = null;
    /// <summary>
    /// Items creator
    /// </summary>
    public readonly IItemsFactory ItemsFactory;

    /// <summary>
    /// constructor for configuration
    /// </summary>
    /// <param name="node">The XML node, that will be use for creating new Object</param>
    public ItemsInformation(XmlNode node) {
      resourceManager = new ResourceManager("SCHEMA.ST4.Index.Core.Messages", GetType().Assembly);
      // read items information from configuration
      ConfigurationAttributeReader.Configurate(this, node);
      // These two variables are reused by every plugin loop below.
      Assembly assembly;
      Type itemToProcessType;
      try {
        assembly = Assembly.Load(factoryAssembly);
        itemToProcessType = assembly.GetType(factoryClass, true, true);
        // The factory is preferred through a constructor that takes this ItemsInformation. If that
        // constructor is missing, or any reflection step fails, the error is only logged and the
        // parameterless activation below is tried instead.
        ConstructorInfo itemsFactoryInit = itemToProcessType.GetConstructor(new Type[] { this.GetType() });
        Log.Debug(this.GetType(), "Support assembly {0} type {1}", assembly.FullName, itemToProcessType.FullName);
        if(itemsFactoryInit != null) {
          ItemsFactory = (IItemsFactory)itemsFactoryInit.Invoke( new object[] { this });
        } else {
          Log.Warn(this.GetType(), "Support assembly {0} type {1} has not constructor with ItemInformation", assembly.FullName, itemToProcessType.FullName);
        }
      } catch(Exception ex) {
        Log.Debug(this.GetType(), ex.ToString());
        Log.Warn(this.GetType(), GetRowMessage("0105", factoryAssembly != null ? factoryClass : null, this, ex.Message));
      }
      try {
        if(ItemsFactory == null) {
          // This is the fallback path. It runs only when the first attempt left no factory, and it
          // creates the instance by assembly and class name.
          ObjectHandle itemsFactoryObj = Activator.CreateInstance(factoryAssembly, factoryClass);
          ItemsFactory = (IItemsFactory)itemsFactoryObj.Unwrap();
        }
      } catch(Exception ex) {
        // Any failure of the fallback becomes IS0011, which makes a missing or broken factory
        // fatal to configuration.
        throw new ConfigurationException("IS0011", ex.ToString());
      }
      // This catches a null Unwrap result, so later code can rely on ItemsFactory being non-null.
      if(ItemsFactory == null) throw new ConfigurationException("IS0011", (object[])null); // couldn't attach to ItemsFactory
      dataTables = new Queue();
      dataTablesWithoutDefault = new Queue();
      // create items information
      tableCollection = new Hashtable();
      // This check comes after the factory was already built from the configured values. Without
      // the XML node, the plugin sections below cannot be read.
      if (node == null){
        IndexCoreAssertion ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0042);
        Logger.Log(this.GetType(), ex); throw ex;
      }
      // The factory methods receive this object while it is still under construction. Fields
      // assigned later in the constructor, such as CustomPlugins and the reflection members, are
      // not yet set when they run.
      this.nodeItem = ItemsFactory.CreateNodeItem(this);
      // Every data item goes into the full queue in factory order. All items except the default
      // also go into the queue without it.
      foreach (IDataItem item in ItemsFactory.CreateDataItems(this)) {
        dataTables.Enqueue(item);
        if(item.IsDefault) {
          // At most one data item may be the default. A second one fails with IS0002, naming both
          // items.
          if(DefaultItem != null) throw new ConfigurationException("IS0002", DefaultItem.Name, item.Name);
          DefaultItem = item;
        } else 
          dataTablesWithoutDefault.Enqueue(item);
        // Item names must be unique across data items. A repeated name makes addTable throw
        // IS0004.
        addTable(item);
      }
      // version and link class table 
      this.LinkClassItem = ItemsFactory.CreateLinkClassItem(this); // no need to add linkClass to table collection
      this.VersionItem = ItemsFactory.CreateVersionItem(this); // no need to add version to table collection

      // write custom scripting
      ArrayList customPluginList = new ArrayList();
      foreach (XmlNode internalNode in node.SelectNodes(CustomPluginsXPath)) {
        // Both the assembly and class attributes are required for each custom indexing plugin.
        // Either one missing stops configuration with IS1525.
        if(internalNode.Attributes[AssemblyAttributeName] == null || internalNode.Attributes[ClassAttributeName] == null) throw new ConfigurationException("IS1525");
        try {
          assembly = Assembly.Load(internalNode.Attributes[AssemblyAttributeName].Value);
          itemToProcessType = assembly.GetType(internalNode.Attributes[ClassAttributeName].Value, true, true);
          // The false argument means only a public parameterless constructor is accepted. A type
          // that is not ICustomIndexing fails the cast and ends up as IS1526.
          customPluginList.Add((ICustomIndexing)Activator.CreateInstance(itemToProcessType, false));
        } catch (Exception ex) {
          Log.Error(this.GetType(), GetRowMessage("errcreatingcustomscript", internalNode.Attributes[AssemblyAttributeName].Value, internalNode.Attributes[ClassAttributeName].Value), ex);
          throw new ConfigurationException("IS1526", ex.Message);
        }
      }
      // When no custom plugins are configured, CustomPlugins stays null rather than becoming an
      // empty array.
      if(customPluginList.Count > 0) {
        Array customPluginArray = Array.CreateInstance(typeof(ICustomIndexing), customPluginList.Count);
        Array.Copy(customPluginList.ToArray(), customPluginArray, customPluginList.Count);
        CustomPlugins = (ICustomIndexing[])customPluginArray;
      }
      // create init tool plugins
      ArrayList initToolPluginList = new ArrayList();
      foreach (XmlNode internalNode in node.SelectNodes(InitToolPluginsXPath)) {
        // Init tool plugins also need parameterName and parameterShortcut, which are passed to
        // their constructors.
        if(internalNode.Attributes[AssemblyAttributeName] == null || internalNode.Attributes[ClassAttributeName] == null 
           || internalNode.Attributes["parameterName"] == null || internalNode.Attributes["parameterShortcut"] == null) throw new ConfigurationException("IS1070");
        try {
          assembly = Assembly.Load(internalNode.Attributes[AssemblyAttributeName].Value);
          itemToProcessType = assembly.GetType(internalNode.Attributes[ClassAttributeName].Value, true, true);
          // BaseCommandEntry types are checked first and receive this object as an extra first
          // argument. Other CommandEntry subclasses get only the name and shortcut.
          if(itemToProcessType.IsSubclassOf(typeof(BaseCommandEntry))) {
            initToolPluginList.Add((CommandEntry)Activator.CreateInstance(itemToProcessType, new object [] { this, internalNode.Attributes["parameterName"].Value, internalNode.Attributes["parameterShortcut"].Value }));
          } else {
            if(itemToProcessType.IsSubclassOf(typeof(CommandEntry))) {
              initToolPluginList.Add((CommandEntry)Activator.CreateInstance(itemToProcessType, new object [] { internalNode.Attributes["parameterName"].Value, internalNode.Attributes["parameterShortcut"].Value }));
            } else {
              // A type of neither kind is logged and skipped, and configuration continues.
              Log.Error(this.GetType(), "Type {0} from assembly {1} is not subclass of BaseCommandEntry", internalNode.Attributes[ClassAttributeName].Value, internalNode.Attributes[AssemblyAttributeName].Value);
            }
          }
        } catch (Exception ex) {
          Log.Error(this.GetType(), GetRowMessage("errorcreatinginittoolplugin", internalNode.Attributes[AssemblyAttributeName].Value, internalNode.Attributes[ClassAttributeName].Value), ex);
          throw new ConfigurationException("IS1071", ex.Message);
        }
      }
      // With no valid entries, InitToolPlugins stays null.
      if(initToolPluginList.Count > 0) InitToolPlugins = (CommandEntry[])initToolPluginList.ToArray(typeof(CommandEntry));
      // write searching scripting
      foreach (XmlNode internalNode in node.SelectNodes(SearchingPluginsXPath)) {
        // The table is created on the first searching node, so it stays null when none are
        // configured.
        if(SearchingPlugins == null) SearchingPlugins = new Hashtable();
        if(internalNode.Attributes[AssemblyAttributeName] == null || internalNode.Attributes[ClassAttributeName] == null || internalNode.Attributes["name"] == null) throw new ConfigurationException("IS1072");
        try {
          assembly = Assembly.Load(internalNode.Attributes[AssemblyAttributeName].Value);
          itemToProcessType = assembly.GetType(internalNode.Attributes[ClassAttributeName].Value, true, true);
          // A duplicate name is logged first. The Add call below then throws on the same key,
          // which the catch turns into IS1073.
          if(SearchingPlugins.ContainsKey(internalNode.Attributes["name"].Value)) {
            Log.Error(GetType(), GetRowMessage("searchpluginidexists", internalNode.Attributes["name"].Value, internalNode.Attributes[AssemblyAttributeName].Value,
                                               internalNode.Attributes[ClassAttributeName].Value));
          }
          // The true argument allows a non-public parameterless constructor for searching plugins.
          SearchingPlugins.Add(internalNode.Attributes["name"].Value, (ICustomSearching)Activator.CreateInstance(itemToProcessType, true));
        } catch (Exception ex) {
          Log.Error(this.GetType(), GetRowMessage("errorcreatingsearchplugin", internalNode.Attributes[AssemblyAttributeName].Value, internalNode.Attributes[ClassAttributeName].Value), ex);
          throw new ConfigurationException("IS1073", ex.Message);
        }
      }
      //init private memebers for modification

      this.getDataObject = typeof(VersionedObject).GetProperty("ReadVersion", BindingFlags.Instance | BindingFlags.NonPublic);
      // The reflection members are resolved once here, so a VersionedObject without the expected
      // private members fails at startup instead of during indexing.
      if (this.getDataObject == null){
        IndexCoreAssertion ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0043);
        Logger.Log(this.GetType(), ex); throw ex;
      }
      // The read-version object's type supplies both fields, so the lookup must follow the
      // ReadVersion property check; if either field is missing the constructor throws instead of
      // failing later inside GetRealModified.
      this.getOrigModified = this.getDataObject.PropertyType.GetField("modificationVersionOrig", BindingFlags.Instance | BindingFlags.NonPublic);
      if (this.getOrigModified == null){
        IndexCoreAssertion ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0044);
        Logger.Log(this.GetType(), ex); throw ex;
      }
      this.getModified = this.getDataObject.PropertyType.GetField("modificationVersion", BindingFlags.Instance | BindingFlags.NonPublic);
      if (this.getModified == null){
        IndexCoreAssertion ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0045);
        Logger.Log(this.GetType(), ex); throw ex;
      }
    }

    /// <summary>
    /// Max version for everything
    /// </summary>
    public long MaxVersion {
      get {
        // This value comes from the factory, which the constructor guarantees is non-null.
        return ItemsFactory.MaxVersion;
      }
    }

    /// <summary>
    /// Version item holding information about Version in table
    /// </summary>
    /// <value>Items without default data item</value>
    public IEnumerable DataTablesWithoutDefault {
      get { return dataTablesWithoutDefault; }
    }

    /// <summary>
    /// Add table to tables hashtable
    /// </summary>
    /// <param name="table">table to be added</param>
    private void addTable(IItem table) {
      // This assertion is logged only and does not stop execution.
      if(tableCollection == null || table == null) {
        IndexCoreAssertion ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0046);
        Logger.Log(GetType(), ex);
      }
      // A duplicate table name is a configuration error and is reported as IS0004.
      if(tableCollection.ContainsKey(table.Name)) {
        throw new ConfigurationException("IS0004", table.Name);
      }
      tableCollection.Add(table.Name, table);
    }

    /// <summary>
    /// Returns table item by item name
    /// </summary>
    /// <param name="itemName">Table item name</param>
    /// <returns></returns>
    internal IItem this[string itemName] {
      get {
        // An unknown name returns null, because Hashtable returns null for missing keys.
        return (IItem)tableCollection[itemName];
      }
    }

    /// <summary>
    /// Node item holding information about Nodes in table
    /// </summary>
    public INodeItem NodeItem {
      get {
        return this.nodeItem;
      }
    }

    /// <summary>
    /// Version item holding information about Version in table
    /// </summary>
    public IEnumerable DataItems {
      get {
        return this.dataTables;
      }
    }

    /// <summary>
    /// Returns data item by its name
    /// </summary>
    /// <param name="name">string name</param>
    /// <returns>IDataItem</returns>
    internal IDataItem GetDataItem(string name){
      if (name == null){
        IndexCoreAssertion ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0047);
        Logger.Log(this.GetType(), ex);
      }
      // The search is linear and in factory order, and the name comparison is case-sensitive.
      foreach (IDataItem ii in this.dataTables) {
        if(ii.Name.Equals(name)) return ii;
      }
      return null;
    }

    /// <summary>
    /// Returns data item by valueprimitive
    /// </summary>
    /// <param name="valuePrimitive">ValuePrimitive valuePrimitive</param>
    /// <returns>IDataItem</returns>
    internal IDataItem GetDataItem(ValuePrimitive valuePrimitive){
      if (valuePrimitive == null){
        IndexCoreAssertion ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0048);
        Logger.Log(this.GetType(), ex);
      }
      // Specific tables are tried before the default, so the default table only catches values
      // that no other convertor claims.
      foreach (IDataItem ii in this.dataTablesWithoutDefault) {
        if (ii.Convertor.BelongToThisConvertor(valuePrimitive)) return ii;
      }
      // The constructor allows a configuration with no default item.
      if (this.DefaultItem != null && this.DefaultItem.Convertor.BelongToThisConvertor(valuePrimitive)) return this.DefaultItem;
      return null;
    }

    /// <summary>
    /// Returns data item by id
    /// </summary>
    /// <param name="id">ST4.Id</param>
    /// <returns>IDataItem</returns>
    internal IDataItem GetDataItem(Id id){
      // The owner type is only checked and logged. The lookup still runs for any id.
      if (!id.OwnerType.IsSubclassOf(typeof(ValuePrimitive))){
        IndexCoreAssertion ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0049);
        Logger.Log(this.GetType(), ex);
      }
      foreach (IDataItem ii in this.dataTablesWithoutDefault) {
        if(ii.Convertor.BelongToThisConvertor(id)) return ii;
      }
      if(this.DefaultItem != null && this.DefaultItem.Convertor.BelongToThisConvertor(id)) return this.DefaultItem;
      return null;
    }

    /// <summary>
    /// Returns data item by datavalue
    /// </summary>
    /// <param name="dataValue">ST4.DataValue</param>
    /// <returns>IDataItem</returns>
    internal IDataItem GetDataItem(DataValue dataValue){
      if (dataValue == null){
        IndexCoreAssertion ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0050);
        Logger.Log(this.GetType(), ex);
      }
      // Deleted values, values of classes the filters keep out, and values whose owner is not a
      // DataStorage get no table and return null.
      if (!dataValue.IsDeleted && IsToSaveDataValue(dataValue)) {
        DataStorage ds = dataValue.Owner as DataStorage;
        if (ds == null) {
          SCHEMA.Commons.Logging.Log.Debug("DataValue Id {0} DataClass {1} has not DataStorage as owner", dataValue.Id.GetValue(), dataValue.Class.Name);
        } else {
          // Unlike the other overloads, this one searches all items, including the default, in
          // factory order, so the first matching convertor wins.
          foreach (IDataItem ii in DataItems) {
            if (ii.Convertor.BelongToThisConvertor(dataValue)) return ii;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Init method - calculate values
    /// </summary>
    /// <param name="start">StartOnject</param>
    public void Init(Schema start) {
      // Locking on this instance keeps two concurrent Init calls from interleaving the four id
      // lists.
      lock (this){
        if (start == null){
          IndexCoreAssertion ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0051);
          Logger.Log(this.GetType(), ex);
          throw ex;
        }
        // link class condition
        if(this.DeniedLinkClassesExpression != null) {
          SCHEMA.Commons.Logging.Log.Info(GetType(), "Denied LinkClasses:");
          this.deniedLinkClasses = new Ids(10);
          Expression ex;
          try {
            ex = Expression.Parse(this.DeniedLinkClassesExpression);
          } catch(Exception e) {
            // A parse error is reported as IS0012 together with the expression text. Evaluation
            // errors are not wrapped and pass through unchanged.
            throw new ConfigurationException("IS0012", this.DeniedLinkClassesExpression, e.Message);
          }
          // Both context arguments are the schema root, so the expression is evaluated from the
          // schema. Nodes of other kinds in the result are skipped, but they still count in the
          // logged total.
          ExpressionValue ev = ex.CalculateValue(new ExpressionContext(start, start));
          StObject[] res = ev.GetNodeSet();
          foreach (StObject i in res) {
            if (i is LinkClass) {
              SCHEMA.Commons.Logging.Log.Debug(GetType(), "    Id {0} Name {1}", i.Id.GetValue(), ((LinkClass)i).Name);
              this.deniedLinkClasses.Add(i.Id);
            }
          }
          SCHEMA.Commons.Logging.Log.Info("{0} objects are init.", res.Length);
        }
        // link class condition
        if (this.AllowedLinkClassesExpression != null)
        {
          SCHEMA.Commons.Logging.Log.Info(GetType(), "Allowed LinkClasses: ");
          this.allowedLinkClasses = new Ids(10);
          Expression ex;
          try
          {
            ex = Expression.Parse(this.AllowedLinkClassesExpression);
          }
          catch (Exception e)
          {
            throw new ConfigurationException("IS0012", this.AllowedLinkClassesExpression, e.Message);
          }
          ExpressionValue ev = ex.CalculateValue(new ExpressionContext(start, start));
          StObject[] res = ev.GetNodeSet();
          foreach (StObject i in res)
          {
            if (i is LinkClass)
            {
              SCHEMA.Commons.Logging.Log.Debug(GetType(), "    Id {0} Name {1}", i.Id.GetValue(), ((LinkClass)i).Name);
              this.allowedLinkClasses.Add(i.Id);
              // Removing the id from the denied list lets an allowed entry override a denial made
              // by the denied expression. The denied block must run first for this to work.
              if (this.deniedLinkClasses != null) this.deniedLinkClasses.Remove(i.Id);
            }
          }
          SCHEMA.Commons.Logging.Log.Info("{0} objects are init.", res.Length);
        }
        // data class condition
        if (this.deniedLinkClasses != null) this.allowedLinkClasses = null;
        if (this.DeniedDataClassesExpression != null) {
          this.deniedDataClasses = new Ids(10);
          SCHEMA.Commons.Logging.Log.Info(GetType(), "Denied DataClasses: ");
          Expression ex;
          try {
            ex = Expression.Parse(this.DeniedDataClassesExpression);
          } catch(Exception e) {
            throw new ConfigurationException("IS0018", this.DeniedDataClassesExpression, e.Message);
          }
          ExpressionValue ev = ex.CalculateValue(new ExpressionContext(start, start));
          StObject[] res = ev.GetNodeSet();
          foreach (StObject i in res) {
            if (i is DataClass) {
              SCHEMA.Commons.Logging.Log.Debug(GetType(), "    Id {0} Name {1} type {2}", i.Id.GetValue(), ((DataClass)i).Name, i.GetType());
              this.deniedDataClasses.Add(i.Id);
            }
          }
          SCHEMA.Commons.Logging.Log.Info("{0} objects are init.", res.Length);
        }
        // data class condition
        if (this.AllowedDataClassesExpression != null)
        {
          this.allowedDataClasses = new Ids(10);
          SCHEMA.Commons.Logging.Log.Info(GetType(), "Allowed DataClasses: ");
          Expression ex;
          try
          {
            ex = Expression.Parse(this.AllowedDataClassesExpression);
          }
          catch (Exception e)
          {
            throw new ConfigurationException("IS0018", this.AllowedDataClassesExpression, e.Message);
          }
          ExpressionValue ev = ex.CalculateValue(new ExpressionContext(start, start));
          StObject[] res = ev.GetNodeSet();
          foreach (StObject i in res)
          {
            if (i is DataClass)
            {
              SCHEMA.Commons.Logging.Log.Debug(GetType(), "    Id {0} Name {1} type {2}", i.Id.GetValue(), ((DataClass)i).Name, i.GetType());
              this.allowedDataClasses.Add(i.Id);
              // An allowed data class overrides a denied one. This depends on the denied block
              // having filled deniedDataClasses earlier in this method.
              if (this.deniedDataClasses != null) this.deniedDataClasses.Remove(i.Id);
            }
          }
          SCHEMA.Commons.Logging.Log.Info("{0} objects are init.", res.Length);
          // The same rule applies to data classes: with both expressions set, only the reduced
          // denied list remains. Unlike the link case, this runs inside the allowed branch, so it
          // happens only when the allowed expression is set.
          if (this.deniedDataClasses != null) this.allowedDataClasses = null;
        }
      }
    }

    /// <summary>
    /// Find id of link to be saved
    /// </summary>
    /// <param name="link">link</param>
    /// <returns>true / false</returns>
    public bool IsToSaveLink(Link link) {
      // A null link is never saved.
      bool to = true;
      if(link == null)
        to = false;
      else
        to = IsToSaveLinkOfClass(link.Class.Id);
      return to;
    }

    /// <summary>
    /// Find id of dataclass to be saved
    /// </summary>
    /// <param name="dataClass">link</param>
    /// <returns>true / false</returns>
    public bool IsToSaveDataClass(DataClass dataClass)
    {
      bool to = true;
      if (dataClass == null)
        to = false;
      else if(deniedDataClasses != null && deniedDataClasses.Contains(dataClass.Id))
        to = false;
      else if(allowedDataClasses != null && !allowedDataClasses.Contains(dataClass.Id))
          to = false;
      return to;
    }

    /// <summary>
    /// Find id of link class in denied node
    /// </summary>
    /// <param name="linkClassId">link id</param>
    /// <returns>true / false</returns>
    public bool IsToSaveLinkOfClass(Id linkClassId) {
      bool to = true;
      // With neither list set, every link class is saved.
      if(deniedLinkClasses != null && deniedLinkClasses.Contains(linkClassId))
        to = false;
      else if(allowedLinkClasses != null && !allowedLinkClasses.Contains(linkClassId))
          to = false;
      return to;
    }

    /// <summary>
    /// Find id of value to be saved
    /// </summary>
    /// <param name="dataValue">ValuePrimitive</param>
    /// <returns>true / false</returns>
    public bool IsToSaveDataValue(DataValue dataValue) {
      bool to = true;
      if(dataValue == null) 
        to = false;
      else
        to = IsToSaveDataClass(dataValue.Class);
      return to;
    }


    #region [SCHEMA scripting]

    #region [Message from resource file]

    /// <summary>
    /// get row message from resource file
    /// </summary>
    /// <param name="key">string key value</param>
    /// <returns>string row message</returns>
    public string GetRowMessage(string key, params object [] parameters) {
      // Null parameters throw here. Callers with no format arguments pass an empty params array,
      // which is allowed.
      if (resourceManager == null || key == null || parameters == null){
        IndexCoreAssertion ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0052);
        Logger.Log(this.GetType(), ex); throw ex;
      }
      string message = resourceManager.GetString(key);
      // A missing resource key throws an assertion instead of returning an empty text.
      if (message == null){
        IndexCoreAssertion ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0053);
        Logger.Log(this.GetType(), ex); throw ex;
      }
      // The placeholders in the resource text must match the number of parameters, or
      // String.Format throws FormatException.
      return String.Format(message, parameters);
    }

    #endregion

    #region [Picking ST4 level 1 data type]

    /// <summary>
    /// Return schema integral type
    /// </summary>
    /// <param name="condition">condition property</param>
    /// <returns>DataTypes value</returns>
    public DataTypes GetDataType(ValueCondition condition) {
      if (condition == null){
        IndexCoreAssertion ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0054);
        Logger.Log(this.GetType(), ex); throw ex;
      }
      // Conditions of any other type map to Text.
      DataTypes dt = DataTypes.Text;
      // The order matters only if a condition class derives from another one listed here, because
      // the first match wins.
      if (condition is DateTimeCondition) dt = DataTypes.DateTime;
      else if (condition is DecimalCondition) dt = DataTypes.Decimal;
      else if (condition is DoubleCondition) dt = DataTypes.Double;
      else if (condition is Int32Condition) dt = DataTypes.Int32;
      else if (condition is StreamValueCondition) dt = DataTypes.Binary;
      else if (condition is StringValueCondition) dt = DataTypes.String;
      else if (condition is TextValueCondition) dt = DataTypes.Text;
      else if (condition is XmlValueCondition) dt = DataTypes.Xml;
      return dt;
    }

    #endregion

    #endregion

    #region [Network modification support]

    /// <summary>
    /// Return version info holding the real modification version
    /// </summary>
    /// <param name="obj">DataObject</param>
    /// <returns>VerfionInfo</returns>
    public VersionInfo GetRealModified(VersionedObject obj) {
      // A null object yields null rather than an exception.
      VersionInfo value = null;
      if (obj != null) {
        value = obj.ModificationVersion;
        // The reflected value is used only when saveOrigModified is off and the read-version
        // object has a non-null original modification; otherwise the public ModificationVersion is
        // returned as is.
        if (!OrigModified) {
          // ReadVersion is non-public, so it is read through the PropertyInfo cached by the
          // constructor; a null object falls back to ModificationVersion.
          object o = this.getDataObject.GetValue(obj, null);
          if (o != null) {
            VersionInfo origModification = (VersionInfo)this.getOrigModified.GetValue(o);
            // The value returned here can itself be null, because only the original field was
            // checked.
            if (origModification != null) value = (VersionInfo)this.getModified.GetValue(o);
          }
        }
      }
      return value;
    }

    #endregion
  }
}
