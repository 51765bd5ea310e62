using System;
using System.Collections;
using SCHEMA.ST4.Index.Core.ProjectExceptions;
using Siemens.Automation.ST4.Commons.Logging;

namespace SCHEMA.ST4.Index.Core
{
  /// <summary>
  /// Collection of command entries with fast access by shortnames and names.
  /// </summary>
  public class CommandEntries:IEnumerable
	{
    #region Public static filds

    /// <summary>
    /// Count of commands running now.
    /// </summary>
    public static int RunningCommandsCount = 0;
    #endregion

    #region Private fields

    /// <summary>
    /// The queue keeps insertion order for enumeration, and the hashtable maps both shortcut and
    /// full name to the same entry.
    /// </summary>
    private Queue allEntrys;//all commands
    private Hashtable entries;//fast access
    #endregion

    #region Constructor

    /// <summary>
    /// Normal constructor.
    /// </summary>
    public CommandEntries()
		{
      allEntrys = new Queue();
      entries = new Hashtable();
		}
    #endregion

    #region Public interface

    /// <summary>
    /// Add new command entry to the collection.
    /// </summary>
    /// <param name="entry">New entry.</param>
    public void Add(CommandEntry entry)
    {
      if (entry == null)
      {
        IndexCoreAssertion ie =
          new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0022);
        Logger.Log(this.GetType(), ie);
        throw ie;
      }
      // Hashtable.Add throws on a duplicate key, so a shortcut or full name already in use makes
      // Add fail; the shortcut stored before is taken back and the entry is not queued.
      if (entry.CommandShortcut != null) entries.Add(entry.CommandShortcut, entry);
      try { if (entry.FullCommandName != null) entries.Add(entry.FullCommandName, entry); }
      catch { if (entry.CommandShortcut != null) entries.Remove(entry.CommandShortcut); throw; }
      allEntrys.Enqueue(entry);
    }

    /// <summary>
    /// Count of commands running now.
    /// </summary>
    public int RunningCommands
    {
      get
      {
        // Backed by a static field, so every CommandEntries instance shares one running count.
        return CommandEntries.RunningCommandsCount;
      }
      set
      {
        CommandEntries.RunningCommandsCount = value;
      }
    }
    #endregion

		#region IEnumerable interface

    /// <summary>
    /// Content enumerator.
    /// </summary>
    /// <returns>Enumerator.</returns>
    public IEnumerator GetEnumerator()
    {
      return allEntrys.GetEnumerator();
    }
		#endregion

    /// <summary>
    /// Clears the collection.
    /// </summary>
    public void Clear()
    {
      allEntrys.Clear();
      entries.Clear();
    }

    /// <summary>
    /// Remove entry from collection.
    /// </summary>
    /// <param name="key">Key (id or shortname) of removing entry.</param>
    public void Remove(string key)
    {
      if (key != null)
      {
        CommandEntry temp = this[key];
        if (temp != null)
        {
          // Rebuilds the queue without every entry whose shortcut or full name equals the key, and
          // drops both keys of each such entry from the lookup.
          Queue newAllEntry = new Queue();
          foreach(CommandEntry current in allEntrys)
            if (key.Equals(current.CommandShortcut) ||
                key.Equals(current.FullCommandName))
            {
              if (current.CommandShortcut != null) entries.Remove(current.CommandShortcut);
              if (current.FullCommandName != null) entries.Remove(current.FullCommandName);
            }
            else
              newAllEntry.Enqueue(current);
          allEntrys = newAllEntry;
        }
      }
    }

    /// <summary>
    /// Get entry by key (short name or id).
    /// </summary>
    public CommandEntry this[string key]
    {
      get
      {
        return key==null ? null : entries[key] as CommandEntry;
      }
    }
  }
}
