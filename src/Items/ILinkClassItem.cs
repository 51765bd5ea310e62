namespace SCHEMA.ST4.Index.Core.Items {
  using Server;
  using System;

  /// <summary>
  /// All Items which want to write into a database should extend this interface.
  /// </summary>
  public interface ILinkClassItem : IItem {
    /// <summary>
    /// This method will Load all LinkClasses from the database
    /// </summary>
    /// <param name="descriptors"></param>
    /// <returns></returns>
    int Load(LinkClassDescriptors descriptors);

    /// <summary>
    /// This method will Store a LinkClass in the database
    /// </summary>
    /// <param name="id"></param>
    /// <param name="description"></param>
    /// <param name="name"></param>
    void StoreLinkClass(long id, string description, string name);

    /// <summary>
    /// This method will fill all LinkClasses from the ASDatabase
    /// </summary>
    /// <param name="descriptors"></param>
    void FillLinkDescriptorsFromASDatabase(LinkClassDescriptors descriptors);

    /// <summary>
    /// This method will delete a LinkClass from the database
    /// </summary>
    /// <param name="id"></param>
    void DeleteLinkClass(long id);
  }
}
