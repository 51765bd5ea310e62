/*
 * Exercises the command-line and support layer of the index library. Two small command classes and
 * a functionality class are derived from the library's bases, and xunit facts check four things:
 * how CommandEntries looks commands up, how InitCommands queues and runs them, how timed actions
 * are logged through Trace, and how IndexCoreAssertion and IndexServerLogin behave. LogCapture
 * hooks the global Trace listeners for the length of a using block, and assertTimedAction parses
 * the captured lines back into times. Commands are driven as a command line would drive them:
 * ProcessParameter queues them, then run executes the queue into an in-memory writer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using SCHEMA.ST4.Core.Security;
using SCHEMA.ST4.Index.Core;
using SCHEMA.ST4.Index.Core.ProjectExceptions;
using Xunit;

namespace SCHEMA.ST4.Index
{
    /// <summary>
    /// Command that takes no value of its own; the tests expect its shortcut "s", its name "sample"
    /// and a description sentence that differs from the last string passed to the base here.
    /// </summary>
    public class SampleCommand : BaseCommandEntry
    {
        public SampleCommand(ItemsInformation information)
            : base(information, "sample", "s", "sampledescription")
        {
        }

        /// <summary>
        /// Logs a timed action whose outcome is the parameter cast to bool. A queued run passes
        /// true and so ends as finished, while a direct call with false ends as failed. The writer
        /// is never touched, so null is accepted.
        /// </summary>
        public override void Execute(object param, StreamWriter writer)
        {
            startAction("sample");
            endAction("sample", (bool)param);
        }

        /// <summary>
        /// Queues itself with true and returns the same position, so the caller's loop increment
        /// moves straight to the next argument without consuming a value.
        /// </summary>
        public override int ProcessParameter(string[] args, int currentPosition, InitCommands commands)
        {
            commands.Add(this, true);
            return currentPosition;
        }
    }

    /// <summary>
    /// Minimal BaseFunctionality that exposes the protected timed-action and message helpers to the
    /// tests.
    /// </summary>
    public class SampleFunctionality : BaseFunctionality
    {
        public void Check(bool success)
        {
            startAction("check");
            endAction("check", success);
        }

        /// <summary>
        /// The test expects the "checked" message with both numbers filled in, e.g. 3 and 7 give
        /// "Checked 3 of 7 values".
        /// </summary>
        public string Checked(int count, int total)
        {
            return getMessageString("checked", count, total);
        }
    }
}

namespace SCHEMA.ST4.Index.Tests
{
    /// <summary>
    /// Collects every line written to Trace while it is alive. The constructor registers it on the
    /// process-wide listener list, and Dispose must run to unregister it, otherwise later code
    /// would keep feeding it.
    /// </summary>
    internal sealed class LogCapture : TraceListener
    {
        private readonly List<string> lines = new List<string>();

        public LogCapture()
        {
            Trace.Listeners.Add(this);
        }

        public override void Write(string message)
        {
            // Lines may arrive from other threads, so every access to the list is locked.
            lock (lines) lines.Add(message);
        }

        public override void WriteLine(string message)
        {
            lock (lines) lines.Add(message);
        }

        public string[] Containing(string text)
        {
            // Returns the matches present at the moment of the call; null messages are skipped so
            // Contains cannot throw.
            lock (lines) return lines.Where(l => l != null && l.Contains(text)).ToArray();
        }

        protected override void Dispose(bool disposing)
        {
            Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Command that takes the next argument as its value and, when run, writes "name=value", so the
    /// output shows the order and pairing of the queued commands.
    /// </summary>
    internal sealed class EchoCommand : CommandEntry
    {
        public EchoCommand(string shortcut, string name)
            : base(shortcut, name)
        {
        }

        public override string CommandDescription
        {
            get { return "echoes its parameter"; }
        }

        public override void Execute(object param, StreamWriter writer)
        {
            writer.WriteLine(FullCommandName + "=" + param);
        }

        public override int ProcessParameter(string[] args, int currentPosition, InitCommands commands)
        {
            // Reads the argument after its own key and returns that index, so the caller's
            // increment skips the consumed value; a key given as the last argument has no value,
            // and the index access throws.
            commands.Add(this, args[currentPosition + 1]);
            return currentPosition + 1;
        }
    }

    public class LibraryTests
    {
        private static ItemsInformation information()
        {
            // Creates an ItemsInformation without running any constructor, giving a non-null
            // instance with default fields for commands that only need one to exist.
            return (ItemsInformation)FormatterServices.GetUninitializedObject(typeof(ItemsInformation));
        }

        private static string[] run(InitCommands commands)
        {
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            commands.Run(writer);
            // StreamWriter buffers, so without the flush the stream could still be empty when
            // read; the split then drops empty lines.
            writer.Flush();
            return Encoding.UTF8.GetString(stream.ToArray())
                .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string textAfter(string line, string marker)
        {
            return line.Substring(line.IndexOf(marker, StringComparison.Ordinal) + marker.Length);
        }

        private static DateTime time(string text)
        {
            // Parses with invariant rules so the check does not depend on the machine's culture.
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        /// <summary>
        /// Expects exactly one start line and one outcome line for the prefix, shaped
        /// "&lt;prefix&gt; started at &lt;time&gt;" and "&lt;prefix&gt; &lt;outcome&gt; at
        /// &lt;time&gt; after &lt;duration&gt;". It checks before &lt;= start &lt;= end &lt;= after
        /// and that the duration equals end minus start exactly, e.g. a start at 10:00:00.100 and
        /// an end at 10:00:00.350 must carry 00:00:00.250.
        /// </summary>
        private static void assertTimedAction(LogCapture log, string prefix, string outcome, DateTime before, DateTime after)
        {
            string start = Assert.Single(log.Containing(prefix + " started at "));
            string end = Assert.Single(log.Containing(prefix + " " + outcome + " at "));
            Assert.Contains(" INFO [-] ", start);
            DateTime started = time(textAfter(start, " started at "));
            // Splitting on " after " leaves the end time as the first part and the duration as the
            // second.
            string[] endParts = textAfter(end, " " + outcome + " at ").Split(new[] { " after " }, StringSplitOptions.None);
            DateTime ended = time(endParts[0]);
            TimeSpan duration = TimeSpan.Parse(endParts[1], CultureInfo.InvariantCulture);
            Assert.InRange(started, before, ended);
            Assert.InRange(ended, started, after);
            Assert.Equal(ended - started, duration);
        }

        [Fact]
        public void CommandLineIsParsedIntoInitCommandsThatRunInOrderWithTheirParameters()
        {
            var entries = new CommandEntries();
            entries.Add(new EchoCommand("-a", "alpha"));
            entries.Add(new EchoCommand("-b", "beta"));
            // Mixes shortcuts and full names and repeats beta, to show that lookup accepts either
            // key and that the queue keeps duplicates.
            string[] args = { "-b", "one", "alpha", "two", "beta", "three" };

            var commands = new InitCommands();
            // Traced: i=0 "-b" takes "one" and returns 1, and the increment gives 2; "alpha" takes
            // "two" and returns 3; i=4 "beta" takes "three" and returns 5; i=6 ends the loop.
            // Running keeps the order of queueing.
            for (int i = 0; i < args.Length; i++)
                i = entries[args[i]].ProcessParameter(args, i, commands);

            Assert.Equal(new[] { "beta=one", "alpha=two", "beta=three" }, run(commands));
        }

        [Fact]
        public void CommandEntriesFindAnEntryByShortcutAndFullNameAndRejectATakenKey()
        {
            var entries = new CommandEntries();
            var alpha = new EchoCommand("-a", "alpha");
            entries.Add(alpha);

            Assert.Same(alpha, entries["-a"]);
            Assert.Same(alpha, entries["alpha"]);
            Assert.Null(entries["-b"]);
            Assert.Null(entries[null]);
            // A new command may take neither the shortcut nor the full name of one already added.
            Assert.Throws<ArgumentException>(() => entries.Add(new EchoCommand("-a", "other")));
            Assert.Throws<ArgumentException>(() => entries.Add(new EchoCommand("-o", "alpha")));
        }

        [Fact]
        public void RemovingACommandByEitherKeyDropsBothOfItsKeys()
        {
            var entries = new CommandEntries();
            var alpha = new EchoCommand("-a", "alpha");
            var beta = new EchoCommand("-b", "beta");
            var gamma = new EchoCommand("-g", "gamma");
            entries.Add(alpha);
            entries.Add(beta);
            entries.Add(gamma);

            // Removes by full name, by shortcut and by an unknown key; the unknown key changes
            // nothing and does not throw.
            entries.Remove("alpha");
            entries.Remove("-b");
            entries.Remove("unknown");

            Assert.Null(entries["-a"]);
            Assert.Null(entries["alpha"]);
            Assert.Null(entries["-b"]);
            Assert.Null(entries["beta"]);
            Assert.Same(gamma, entries["-g"]);
            // Enumeration yields the remaining command once, not once per key.
            Assert.Equal(new object[] { gamma }, entries.Cast<object>().ToArray());
            // Both freed keys can be reused, here crossed over as a new shortcut and name.
            entries.Add(new EchoCommand("-a", "beta"));
            Assert.Equal("beta", entries["-a"].FullCommandName);
        }

        [Fact]
        public void AddingANullCommandThrowsAnIndexCoreAssertion()
        {
            // Each collection reports a null command with its own assertion key.
            var entries = Assert.Throws<IndexCoreAssertion>(() => new CommandEntries().Add(null));
            Assert.Equal("ICAS0022", entries.Key);
            var commands = Assert.Throws<IndexCoreAssertion>(() => new InitCommands().Add(null, "x"));
            Assert.Equal("ICAS0041", commands.Key);
        }

        [Fact]
        public void BaseCommandEntryKeepsShortcutAndNameAndDescribesItselfFromTheSubclassResources()
        {
            var command = new SampleCommand(information());

            Assert.Equal("s", command.CommandShortcut);
            Assert.Equal("sample", command.FullCommandName);
            Assert.Equal("Runs the sample command of the library tests", command.CommandDescription);
            // A null ItemsInformation is rejected while the command is being constructed.
            var missing = Assert.Throws<IndexCoreAssertion>(() => new SampleCommand(null));
            Assert.Equal("ICAS0002", missing.Key);
        }

        [Fact]
        public void BaseCommandEntryLogsStartAndOutcomeWithEndTimeAndDuration()
        {
            var entries = new CommandEntries();
            entries.Add(new SampleCommand(information()));
            var commands = new InitCommands();
            // Queued through ProcessParameter, so the run passes true and the action ends as
            // finished.
            entries["s"].ProcessParameter(new[] { "s" }, 0, commands);

            // A fresh capture per block keeps the single-line checks from seeing the other block's
            // log.
            using (var log = new LogCapture())
            {
                DateTime before = DateTime.Now;
                run(commands);
                assertTimedAction(log, "Sample command", "finished", before, DateTime.Now);
                Assert.Empty(log.Containing("Sample command failed at "));
            }
            using (var log = new LogCapture())
            {
                DateTime before = DateTime.Now;
                // Called directly with false and a null writer to reach the failed outcome.
                entries["sample"].Execute(false, null);
                assertTimedAction(log, "Sample command", "failed", before, DateTime.Now);
                Assert.Empty(log.Containing("Sample command finished at "));
            }
        }

        [Fact]
        public void BaseFunctionalityFormatsMessagesAndLogsTimedActionsFromNamespaceResources()
        {
            var check = new SampleFunctionality();
            Assert.Equal("Checked 3 of 7 values", check.Checked(3, 7));

            using (var log = new LogCapture())
            {
                DateTime before = DateTime.Now;
                check.Check(false);
                assertTimedAction(log, "Sample check", "failed", before, DateTime.Now);
                Assert.Empty(log.Containing("Sample check finished at "));
            }
        }

        [Fact]
        public void IndexCoreAssertionTakesItsMessageFromTheProjectResourcesWithArgumentsFilledIn()
        {
            // Arguments fill the placeholders of the keyed message in order: "12" lands in the
            // first bracket and "13" in the second.
            var mismatch = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0008, "12", "13");
            Assert.Equal("ICAS0008", mismatch.Key);
            Assert.Equal("Error", mismatch.Severity);
            Assert.Equal("Die Vorhandene Datenbank Version (12) stimmt nicht mit der Version der dll (13) überein. "
                + "Überprüfen Sie die Datenbankeinstellung in der Konfiguration für den Indexdienst", mismatch.Message);

            var cause = new InvalidOperationException("disk full");
            // The overload with an inner exception keeps the cause and still formats the message
            // from the key and arguments.
            var rebuild = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0021, cause, "index A");
            Assert.Equal("ICAS0021", rebuild.Key);
            Assert.Equal("Rebuild faild index A!", rebuild.Message);
            Assert.Same(cause, rebuild.InnerException);
        }

        [Fact]
        public void IndexCoreAssertionKeepsKeyAndMessageThroughSerialization()
        {
            var original = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0014, "5", "2");
            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            // Binary serialization round trip; the copy must come back with the same Key and the
            // same formatted message.
            formatter.Serialize(stream, original);
            stream.Position = 0;

            var copy = Assert.IsType<IndexCoreAssertion>(formatter.Deserialize(stream));

            Assert.Equal("ICAS0014", copy.Key);
            Assert.Equal("Min 5 und max 2 wurden eingegeben, die Benutzereingabe ist falsch", copy.Message);
        }

        [Fact]
        public void IndexServerLoginAuthenticatesOnlyTheConfiguredAccountAsTheIndexServerAdministrator()
        {
            var login = new IndexServerLogin();
            // Init gets an empty settings collection, yet the account below is still accepted.
            login.Init(new System.Collections.Specialized.NameValueCollection());

            // A wrong user, a wrong password and an empty password all yield null rather than
            // throwing.
            Assert.Null(login.AuthenticateUser("someone", "admin"));
            Assert.Null(login.AuthenticateUser("admin", "wrong password"));
            Assert.Null(login.AuthenticateUser("admin", ""));
            // Only the matching pair returns a principal, which carries the fixed IndexServer
            // identity and both groups in this order.
            Principal principal = login.AuthenticateUser("admin", "admin");

            Assert.Equal("IndexServer", principal.Name);
            Assert.Equal("IndexServer", principal.FullName);
            Assert.Equal(new[] { "ADMINS", "Users" }, principal.Groups);
        }
    }
}
