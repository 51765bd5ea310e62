namespace SCHEMA.ST4.Index.Core.Items {
  using Server;
  using SCHEMA.ST4.Core;

  /// <summary>
  /// All Items which want to write into a database should extend this interface.
  /// </summary>
  public interface IDataItem : IItem {
    /// <summary>
    /// returns the Convertor object for the current dataclass.
    /// </summary>
    ITypeConvert Convertor { get; }
    /// <summary>
    /// Returns true if the converter is accepting every type ( default convertor )
    /// </summary>
    bool IsDefault { get; }

    /// <summary>
    /// Some checking to improve the database performance.
    /// </summary>
    void Optimize();

    /// <summary>
    /// Delete relation between 
    /// </summary>
    /// <param name="dataValueId"></param>
    /// <param name="dataStorageId"></param>
    void DeleteNodeDataValueRelation(long dataValueId, long dataStorageId);
    /// <summary>
    /// Save a ValuePrimitive into the database
    /// </summary>
    /// <param name="id">Id of the ValuePrimitive</param>
    /// <param name="modified">Modified timestamp of the ValuePrimitive</param>
    /// <param name="created">Created timestamp of the Datavalue where the ValuePrimitive is available</param>
    /// <param name="data">ValuePrimitive itself</param>
    /// <param name="aspect"></param>
    void SaveValuePrimitive(long id, long modified, long created, object data, long aspect);

    /// <summary>
    /// This Method will delete a ValuePrimitive from the database
    /// </summary>
    /// <param name="valuePrimitiveId">Id of the ValuePrimitive which should get deleted</param>
    /// <returns>Number of objects which getting effected through this operation</returns>
    int DeleteValuePrimitive(long valuePrimitiveId);

    /// <summary>
    /// This Method will delete a DataValue from the database
    /// </summary>
    /// <param name="dataValue">Id of the DataValue which should get deleted</param>
    void DeleteDataValue(long dataValue);

    /// <summary>
    /// This Method will update a ValuePrimitive in the database
    /// </summary>
    /// <param name="id">Id of the ValuePrimitive which should get updated</param>
    /// <param name="modified">New modified timestamp of the ValuePrimitive</param>
    /// <param name="data">ValuePrimitive itself</param>
    void Update(long id, long modified, object data);

    /// <summary>
    /// This Method will check if a DataClass exists in the database
    /// </summary>
    /// <param name="dataClassId">Id of the DataClass to check</param>
    /// <returns>true if the DataClass exists</returns>
    bool ContainsDataClass(long dataClassId);

    /// <summary>
    /// This Method will update a DataClass in the database
    /// </summary>
    /// <param name="dataClassId">Id of the DataClass which should get updated</param>
    /// <param name="name">new Name of the DataClass</param>
    void UpdateDataClass(long dataClassId, string name);

    /// <summary>
    /// This Method will save a relation between a Node and a DataValue
    /// </summary>
    /// <param name="nodeId">Id of the Node</param>
    /// <param name="dataValueId">Id of the DataValue</param>
    void SaveNodeDataValueRelation(long nodeId, long dataValueId);

    /// <summary>
    /// This Method will save a DataValue in the Database
    /// </summary>
    /// <param name="id">Id of the DataValue which should get saved</param>
    /// <param name="dataClassId">Id of the DataClass of this DataValue</param>
    /// <param name="dataClassName">Name of the DataClass of this DataValue</param>
    void SaveNodeDataValue(long id, long dataClassId, string dataClassName);

    /// <summary>
    /// This Method will save a LinkDataValue in the Database
    /// </summary>
    /// <param name="nodeId">Id of the DataValue which should get saved</param>
    /// <param name="dataValueId">Id of the DataValue which should get saved</param>
    /// <param name="dataClassId">Id of the DataClass of this DataValue</param>
    /// <param name="dataClassName">Name of the DataClass of this DataValue</param>
    /// <param name="linkId">Id of the Link</param>
    /// <param name="linkClassId">Id of the LinkClass of this DataValue</param>
    /// <param name="linkClassName">Name of the LinkClass of this DataValue</param>
    void SaveLinkDataValue(long nodeId, long dataValueId, long dataClassId, string dataClassName, long linkId, long linkClassId, string linkClassName);

    /// <summary>
    /// This Method will save a relation between a ValuePrimitive and a DataValue
    /// </summary>
    /// <param name="valuePrimitiveId">Id of the ValuePrimitive</param>
    /// <param name="dataValueId">Id of the DataValue</param>
    /// <param name="aspectId">Aspect ID containing the context of the vp-dv relation</param>
    void SaveDvVpRelation(long valuePrimitiveId, long dataValueId, long aspectId);

    /// <summary>
    /// This Method will delete a relation between a ValuePrimitive and a DataValue
    /// </summary>
    /// <param name="dataValueId">Id of the DataValue</param>
    void DeleteDvVpRelation(long dataValueId);

    /// <summary>
    /// This Method will delete the relation between one ValuePrimitive and a DataValue
    /// </summary>
    /// <param name="dataValueId">Id of the DataValue</param>
    /// <param name="valuePrimitiveId">Id of the ValuePrimitive</param>
    void DeleteDvVpRelation(long dataValueId, long valuePrimitiveId);

    /// <summary>
    /// This Method will load the NodeIds of all Nodes related to a DataValue
    /// </summary>
    /// <param name="dataValueId">Id of the DataValue</param>
    /// <returns></returns>
    SCHEMA.ST4.Core.Ids LoadNodes(long dataValueId);

    /// <summary>
    /// This Method will check if a ValuePrimitive exists in the Database
    /// </summary>
    /// <param name="valuePriitiveId">Id of the ValuePrimitive which should get checked</param>
    /// <returns>modified timestamp of the ValuePrimitive if it exists</returns>
    long ContainsValuePrimitive(long valuePriitiveId);

    /// <summary>
    /// This Method will check if a DataValue exists in the Database
    /// </summary>
    /// <param name="dataValueId">Id of the DataValue which should get checked</param>
    /// <returns></returns>
    bool ContainsDataValue(long dataValueId);

    /// <summary>
    /// This Method will save a custom value into the Database custom table
    /// </summary>
    /// <param name="dataValueId">Id of the DataValue which custom value gets added</param>
    /// <param name="valuePrimitiveId">Id of the ValuePrimitive which custom value gets added(can be zero, if no ValuePrimitive)</param>
    /// <param name="custom">DataValue custom value</param>
    void AddCustom(long dataValueId, long valuePrimitiveId, string custom);

    /// <summary>
    /// Property to get the DataType supported by this Item
    /// </summary>
    DataTypes DataType { get; }

    /// <summary>
    /// This method will add a DataClass
    /// </summary>
    /// <param name="id">Id of the DataClass</param>
    /// <param name="name">Name of the DataClass</param>
    /// <param name="isNodeValue"></param>
    void AddDataClass(long id, string name, bool isNodeValue);
    /// <summary>
    /// Ids of all data classes this item stores.
    /// </summary>
    long[] DataClasses { get; }

    /// <summary>
    /// This method will delete a DataClass from the database
    /// </summary>
    /// <param name="id">Id of the DataClass which should get deleted</param>
    void DeleteDataClass(long id);
  }
}
