using System;
using Siemens.Automation.ST4.Commons.Logging;

namespace SCHEMA.ST4.Index.Core.ProjectExceptions {
  
  #region Implementation
  
  /// <summary>
  /// Each instance carries one key from Keys; the key text selects the localized message and its
  /// summary, cause and solution entries, so a key's name must match its resource entries exactly.
  /// </summary>
  [Serializable()]
  public class IndexCoreAssertion : StException {
    /// <summary>
    /// Never assigned in this class, so Init always passes the default StExceptionLevel value to
    /// the base Init; Severity reports Error regardless of this field.
    /// </summary>
    private StExceptionLevel level = default(StExceptionLevel);
    
    /// <summary>
    /// Key names are written into serialized streams and parsed back with Enum.Parse, so renaming
    /// or removing a member breaks deserialization of reports that carry it. The trailing comments
    /// show the message text; %1, %2 and so on are filled from the args array in order.
    /// </summary>
    public enum Keys {
      ICAS0000, //030112 Dem Programm ist ein unbekannter Fehler widerfahren
      ICAS0001, //190113 Das Attribut ist für den Zugriff auf den XML-Datentyp ungültig
      ICAS0002, //190113 Das Attribut muss einen gültigen Typ haben
      ICAS0003, //190113 Der Datentyp ist für die Operation nicht zugelassen
      ICAS0004, //190113 In einem XML-Datentyp ist etwas fehlgeschlagen
      ICAS0005, //190113 Der Funktion wurde ein falsches Element als Parameter übergeben
      ICAS0006, //190113 Der Datentyp XML ist erst nach Anwendung einer Operation gültig
      ICAS0007, //190113 In der Datenbank ist etwas fehlgeschlagen
      ICAS0008, //190113 Die Vorhandene Datenbank Version (%1) stimmt nicht mit der Version der dll (%2) überein. Überprüfen Sie die Datenbankeinstellung in der Konfiguration für den Indexdienst
      ICAS0009, //190113 Das Attribut hat bei der Parameterprüfung keine Gültigkeit
      ICAS0010, //190113 Interner Zeitfehler
      ICAS0011, //190113 Der Index befindet sich in einen ungültigen Zustand (%1 %2)!
      ICAS0012, //190113 Bei der Parameterprüfung ist ein Fehler aufgetreten. Der Indexdienst wurde mit einem falschen Parameter aufgerufen
      ICAS0013, //190113 Unbekannter Index gefunden %1!
      ICAS0014, //190113 Min %1 und max %2 wurden eingegeben, die Benutzereingabe ist falsch
      ICAS0015, //190113 Der Wert des Parameters %1 ist ungültig
      ICAS0016, //190113 Für die Prüfung des Objektes ergibt sich ein schwerwiegender Fehler, der auch durch einen Neuaufbau des Index nicht erkennbar ist. Die weitere Datenverarbeitung ist damit fehlerhaft. Überprüfen Sie die Version Ihrer Datenbank
      ICAS0017, //190113 Zu der ObjektID wurden ungültige Werte für %1 gefunden. Hier ist der Wert eingetragen %2!
      ICAS0018, //190113 Zu der ObjektID wurden ungültige Werte für NodeId und Id gefunden. Hier ist der Wert eingetragen NodeId:%1 Id:%2!
      ICAS0019, //190113 Ungültige Parameterverwendung in der Funktion %1 und im Argument %2. Dieser Fehler ist auch aufgetreten in der Funktion %3 und im Argument %4
      ICAS0020, //190113 Ungültige Inputdaten für die Funktion %1 in %2
      ICAS0021, //190112 Rebuild faild %1!
      ICAS0022, //190213 Command and parameters not allowed!
      ICAS0023, //190312 Timeout occured in the Index while triggering a search! Please check the client.timeout in the Index.Config-File.
      ICAS0024, //190813 No DataValues for this NodeId: %1
      ICAS0025, //290113 Could not invoke method! %1
      ICAS0026, //220313 Could not find given custom %1
      ICAS0027, //230213 No custom indexing dll specified in IndexConfig-file.
      ICAS0028, //230213 Could not invoke OnIdChanged: %1
      ICAS0029, //230213 Could not invoke OnStartDifference: %1
      ICAS0030, //230213 Could not invoke OnEndDifference: %1
      ICAS0031, //230213 Could not load assembly: %1
      ICAS0032, //230213 Could not load type: %1
      ICAS0033, //190813 Could not parse value
      ICAS0034, //Statement in XMLResult not supported!
      ICAS0035, //190113 DataClass with NodeId %1 is not available! Cannot execute the query PromptString:%2
      ICAS0036, //190113 Node with NodeId %1 is not available! Cannot execute the maintain query PromptString:%2
      ICAS0037, //190113 The parameter values of the function %1 are incorrect, check the correctness of your call!
      ICAS0038, //190313 Reference to an incorrect SQL column
      ICAS0039, //190313 The table %1 cannot be created.
      ICAS0040, //190412 Matching type not supported in table %1.
      ICAS0041, //190313 Incorrect function call in table %1!
      ICAS0042, //190412 The table %1 cannot be dropped.
      ICAS0043, //190313 The custom .net object with assembly %1 and class %2 doesn't implement ISQLProcedure
      ICAS0044, //190313 Selected datatype is not supported!
      ICAS0045, //190313 Error loading the assembly into the SQL-Server! If the error persists, try to drop the assembly first.
      ICAS0046, //190313 The procedure %1 was not properly configured
      ICAS0047, //190313 The procedure %1 was not added to the SQL server
      ICAS0048, //190313 The function %1 was not properly configured
      ICAS0049, //190313 The function %1 was not added to the SQL server
      ICAS0050, //190313 The DataValue %1 doesn't exists inside the database for NodeId %2. Is it due error?
      ICAS0051, //190313 Node not found NodeId: %1 LinkId: %2 with DataValueId %3. Is it due error?
      ICAS0052, //190313 No aspectId for NodeId: %1
      ICAS0053, //190313 Difference timer returned with error: %1
      ICAS0054, //190313 Cannot write file! %1
      ICAS0055, //190313 AS_DOMAIN_DB actually not running or reached.
      ICAS0056, //190313 Prepared data destination not ready. Make sure the writing on it is possible. (Try to run the project and try again after make source ready) Error Message: %1
      ICAS0057, //190313 Error retrieving data for prepared data destination. Make sure the destination is not corrupted and the permissions are correct. (Try to run the project and try again after make source ready) Error Message: %1
      ICAS0058, //200313 Language file tagname unknown
      ICAS0059, //200313 No language file found for language tag: %1
      ICAS0060, //200313 Could not create XmlResult due to the following error: %1
      ICAS0061, //200313 Could not initalize client due to the following error: %1
      ICAS0062, //200313 Error in Product.Version: %1
      ICAS0063, //200313 Component is not registered: %1
      ICAS0064, //200313 No NodeId transmitted case 1: NodeId:%1
      ICAS0065, //200313 No Data value for NodeId:%1 DataClass:%2
      ICAS0066, //200313 No node descriptor found for NodeId: %1
      ICAS0067, //200313 Index files cannot be created!
      ICAS0068, //201012 Folder has ACL protection on server, rights needed on folder:  %1, missing rights: %2, ACL folder details: %3
      ICAS0069, //210113 Folder %1 (used through domain %2) is missing, it is needed to store temporary files for index service and other projects, it resides on computer %3 (this computer is %4). You should create this directory manually with rights set to allow 'Everyone' ('Everyone' is for any W7/Vista/W2k3/W2k8 language variant, but PG Client Service has the option) and to every SYSTEM user participating. If this service does not start try to create the directory manually.
      ICAS0070, //210113 Folder %1 (used through domain %2) is WRITE NON-PROTECTED, it will be used to store temporary files for the purpose of index service files or other projects. Access right you should read how to test or edit ACL for directory in Windows, check the right that 'Everyone' ('Everyone' is for any W7/Vista/W2k3/W2k8 language variant, but PG Client Service has the option), has 'write' access, also all SYSTEMs that will access the network directory has 'write' access. Oterwise index service will not work.
      ICAS0071, //210113 Folder %1 (used through domain %2) is accessible but for some reason its access rights are incostitent: %3. It will be used to store temporary files for the purpose of index service files or other projects. Access right you should read how to test or edit ACL for directory in Windows, check the right that 'Everyone' ('Everyone' is for any W7/Vista/W2k3/W2k8 language variant, but PG Client Service has the option), has 'write' access, also all SYSTEMs that will access the network directory has 'write' access. Oterwise index service will not work.
      ICAS0072, //210113 Folder %1 (used through domain %2) is accessible but for some reason its 'Everyone' access rights are incostitent: %3. It will be used to store temporary files for the purpose of index service files or other projects. Access right you should read how to test or edit ACL for directory in Windows, check the right that 'Everyone' ('Everyone' is for any W7/Vista/W2k3/W2k8 language variant, but PG Client Service has the option), has 'write' access, also all SYSTEMs that will access the network directory has 'write' access. Oterwise index service will not work.
      ICAS0073, //210113 Cannot find network directory. This should be a configuration error. The directory %1 was not found on the domain %2 that is located on computer %3, domains %4 was %5 defined in configurations XML. This is %6. To fix this problem please update DVM configuration XML or set the directory that belongs to the above mentioned domain. Try to resolve the problem like following: on the computer %3 (for specified domain) create first only the directory (no access rights needed at this time) and on this computer %6, check if network can access this directory - you can navigate to it in Windows Explorer or through a command line command: %7. The organise access rights as specified above in the documentation.
      ICAS0074, //210113 Folder has ACL protection on server, rights needed on folder:  %1, missing rights: %2, ACL folder details: %3
      ICAS0075, //030125 SQL error 08S01: SQL query takes too long or connection got   broken for some reason, try to check client.directquery and client.maxthreadduration settings in Index service.  Avoid too much query started at a time, try to decrease client requests per time.
      ICAS0076, //030125  AS_DOMAIN_DB communication error.
      ICAS0077,  // The Index cannot communicate with the database
      ICAS0078,  // Thread can not be killed. Reset the database connection by restarting the service
      ICAS0079 // Error in ThreadController argument
    }
  
    #endregion
    /// <summary>
    /// Used by the parameterless constructor, so an assertion created without a key reports
    /// ICAS0000.
    /// </summary>
    private const Keys defaultKey = Keys.ICAS0000;
    private Keys currentKey;
    /// <summary>
    /// Name under which the key is stored in SerializationInfo; GetObjectData and the serialization
    /// constructor must use the same name.
    /// </summary>
    private const string keyName = "StExceptionKey";

    public IndexCoreAssertion() {
      Init(defaultKey);
    }

    /// <summary>
    /// The string must be the exact name of a Keys member; Enum.Parse throws ArgumentException for
    /// any other text, and ArgumentNullException for null.
    /// </summary>
    protected IndexCoreAssertion(string key)
      : base(key) {
      Init((Keys)Enum.Parse(typeof(Keys), key));
    }

    protected IndexCoreAssertion(string key,
                                 Exception innerException)
      : base(key, innerException) {
      Init((Keys)Enum.Parse(typeof(Keys), key));
    }

    /// <summary>
    /// Restores only currentKey from the stream; Knowledge and the message come from the base class
    /// state, so no resource lookup happens here.
    /// </summary>
    protected IndexCoreAssertion(
                       System.Runtime.Serialization.SerializationInfo info,
                       System.Runtime.Serialization.StreamingContext context)
      : base(info, context) {
      if (info == null)
        throw new ArgumentNullException("info");
      // GetString returns null if the entry is missing, and Enum.Parse then throws, so streams
      // written without keyName cannot be read back.
      this.currentKey = (Keys)Enum.Parse(typeof(Keys), info.GetString(keyName));

    }
    
    /// <summary>
    /// Args fill the %1, %2 placeholders of the key's message in order; passing fewer args than
    /// placeholders leaves the message to however the resource lookup treats them.
    /// </summary>
    public IndexCoreAssertion(Keys key, params string[] args)
      : base(key.ToString()) {
      Init(key, args);
    }
    
    public IndexCoreAssertion(Keys key, Exception innerException, params string[] args)
      : base(key.ToString(),innerException) {
      Init(key, args);
    }
    
    /// <summary>
    /// Order matters: currentKey is set first so Key is valid during the lookups, and Knowledge is
    /// cleared before refilling so entries from the base constructor do not remain.
    /// </summary>
    private void Init(Keys key, params string[] args) {
      this.currentKey = key;

      string keyValue = key.ToString();
      // Resources are looked up in the assembly of the runtime type, so a subclass in another
      // assembly must ship its own resource entries for these keys.
      System.Reflection.Assembly assembly = this.GetType().Assembly;
      string message = ResourceService.GetExceptionResource(assembly, keyValue, args);

      this.Knowledge.Clear();
      // Sub-entries are addressed as "<key>|summary", "<key>|cause" and "<key>|solution", e.g.
      // "ICAS0079|cause"; they take no args, so placeholders in them stay unfilled.
      this.Knowledge["summary"] = ResourceService.GetExceptionResource(assembly, keyValue + "|summary");
      this.Knowledge["cause"] = ResourceService.GetExceptionResource(assembly, keyValue + "|cause");
      this.Knowledge["solution"] = ResourceService.GetExceptionResource(assembly, keyValue + "|solution");
      
      Init(message, this.level);
    }

    public override string Key {
      get { return this.currentKey.ToString(); }
    }

    /// <summary>
    /// Fixed to Error for every key, independent of the level field.
    /// </summary>
    public override string Severity {
      get {
        return StExceptionLevel.Error.ToString();
      }
    }

    [System.Security.Permissions.SecurityPermission(
    System.Security.Permissions.SecurityAction.LinkDemand,
    Flags = System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
    [System.Security.Permissions.SecurityPermission(
    System.Security.Permissions.SecurityAction.Demand,
    SerializationFormatter = true)]
    public override void GetObjectData(
    System.Runtime.Serialization.SerializationInfo info,
    System.Runtime.Serialization.StreamingContext context) {
      if (info == null)
        throw new System.ArgumentNullException("info");

      // The base data must be written first; the serialization constructor calls base(info,
      // context) before reading keyName.
      base.GetObjectData(info, context);

      // Stored as the key's name, not its numeric value, so the stream stays readable if members
      // are reordered but not if they are renamed.
      info.AddValue(keyName, this.currentKey.ToString(), typeof(string));
    }
  }
}
