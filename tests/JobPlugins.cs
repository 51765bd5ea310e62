using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using SCHEMA.ST4.Core;
using SCHEMA.ST4.Core.Client;
using SCHEMA.ST4.Index.Core;
using SCHEMA.ST4.Index.Core.Custom;

namespace SCHEMA.ST4.Index.Tests
{
    /// <summary>
    /// A custom indexing plugin that records its calls in the domain it runs in.
    /// </summary>
    public class RecordingIndexing : ICustomIndexing
    {
        public static readonly List<string> Calls = new List<string>();

        public void StartDifference(Session session, Processor processor)
        {
            lock (Calls) Calls.Add(session != null && processor != null ? "start" : "start without session");
        }

        public void IdChanged(Id changedId)
        {
            lock (Calls) Calls.Add(changedId.GetValue().ToString(CultureInfo.InvariantCulture));
        }

        public void EndDifference()
        {
            lock (Calls) Calls.Add("end");
        }
    }

    /// <summary>
    /// An init tool plugin that takes the next command line argument and records it when run.
    /// </summary>
    public class MarkCommand : BaseCommandEntry
    {
        public static string Marked;

        public MarkCommand(ItemsInformation information, string name, string shortcut)
            : base(information, name, shortcut)
        {
        }

        public override void Execute(object param, StreamWriter writer)
        {
            Marked = FullCommandName + "/" + CommandShortcut + "=" + param;
        }

        public override int ProcessParameter(string[] args, int currentPosition, InitCommands commands)
        {
            commands.Add(this, args[currentPosition + 1]);
            return currentPosition + 1;
        }
    }

    /// <summary>
    /// A searching plugin that finds nothing.
    /// </summary>
    public class FinderSearch : ICustomSearching
    {
        public string Description
        {
            get { return "finds nothing"; }
        }

        public DataSet Execute(SCHEMA.ST4.Index.Core.Client.Client client, int start, int count, out bool ispartial, params object[] parameters)
        {
            ispartial = false;
            return new DataSet();
        }
    }
}
