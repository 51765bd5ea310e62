/*
 * Storage-item contract for inserting node–primitive relations and adding data classes through a
 * writer.
 */
namespace SCHEMA.ST4.Index.Core.Items {
  using SCHEMA.ST4.Core;
  using Server;
  using System.IO;

  public interface IDataStorageItem : IItem {
    void InsertRelation(DataStorage dataStorage, Node node, ValuePrimitive primitive);
    int AddDataClass(DataClass dataClass, StreamWriter writer);
  }
}
