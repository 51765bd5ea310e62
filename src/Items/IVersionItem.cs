/*
 * Version-record storage: add entries by id, check existence, track the maximum version.
 */
using System;

namespace SCHEMA.ST4.Index.Core.Items {
  public interface IVersionItem : IItem {
    void Add(long id, DateTime time, string initiator);
    bool Exists(long id);
    long MaxVersion { get;  set;}
  }
}
