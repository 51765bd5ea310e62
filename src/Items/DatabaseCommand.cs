namespace SCHEMA.ST4.Index.Core.Items {
  using System.Collections;
  using System.IO;

  /// <summary>
  /// The command "create" (Create then CreateIndex on every item) or "drop" (DropIndex then Drop on
  /// every item). With a writer the SQL goes to the writer instead of the database.
  /// </summary>
  internal class DatabaseCommand : BaseCommandEntry {
    private readonly bool create;

    public DatabaseCommand(ItemsInformation information, string name, string shortcut, bool create)
      : base(information, name, shortcut, name + "description", "SCHEMA.ST4.Index.Core.Messages") {
      this.create = create;
    }

    public override void Execute(object param, StreamWriter writer) {
      string key = create ? "create" : "drop";
      startAction(key);
      bool success = false;
      try {
        ArrayList items = new ArrayList();
        items.Add(information.NodeItem);
        foreach (IDataItem item in information.DataItems) items.Add(item);
        items.Add(information.LinkClassItem);
        items.Add(information.VersionItem);
        foreach (IItem item in items) {
          if (create) {
            item.Create(writer, param);
            item.CreateIndex(writer, param);
          } else {
            item.DropIndex(writer, param);
            item.Drop(writer, param);
          }
        }
        success = true;
      } finally {
        endAction(key, success);
      }
    }

    public override int ProcessParameter(string[] args, int currentPosition, InitCommands commands) {
      commands.Add(this, null);
      return currentPosition;
    }
  }
}
