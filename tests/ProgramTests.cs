/*
 * Runs the built IndexServer.exe as a child process under mono and checks its effects on the
 * SQLite index it writes. Each test gets a ProgramFolder, a private temporary copy of the build
 * output that holds index.db and repository.xml. Run executes a command line to completion, Start
 * leaves the process running for the server test, and Query or WaitFor read the index back as
 * '|'-joined rows. Output gathers stdout and stderr of the last started process, so failed
 * assertions can show it, and Dispose removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;
using Xunit;

namespace SCHEMA.ST4.Index.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Every table that create is expected to make, sorted by name so the array compares
        /// directly with the ordered result of TablesQuery.
        /// </summary>
        private static readonly string[] Tables =
        {
            "customvalue", "dataclass", "datavalue", "datavaluevp", "indexedversion", "link", "linkclass", "node", "nodedatavalue",
            "version", "vp_binary", "vp_datetime", "vp_decimal", "vp_double", "vp_int32", "vp_string", "vp_text", "vp_xml"
        };

        /// <summary>
        /// sqlite_master lists the schema objects of the database file; only the tables are taken.
        /// </summary>
        private const string TablesQuery = "select name from sqlite_master where type = 'table' order by name";

        [Fact]
        public void CreateThenInitFillsTheIndexFromTheSampleRepository()
        {
            using (ProgramFolder program = new ProgramFolder())
            {
                // create must exit with 0 and leave exactly these tables before init fills them.
                Assert.Equal(0, program.Run("create"));
                Assert.Equal(Tables, program.Query(TablesQuery));
                Assert.Equal(0, program.Run("init"));
                // Node rows read id|class|treeposition|nodetype; the expected values come from the
                // repository.xml copied with the build.
                Assert.Equal(new[] { "100|3|AAAA|r", "101|0|AAAABAAA|t", "102|0|AAAACAAA|t", "103|0|AAAABAAABAAA|t" }, program.Query("select id, class, treeposition, nodetype from node order by id"));
                Assert.Equal(new[] { "230|102|103" }, program.Query("select id, source, target from link"));
                Assert.Equal(new[] { "1|chapter", "2|reference" }, program.Query("select id, name from linkclass order by id"));
                Assert.Equal(new[] { "4|title", "5|body", "6|image", "7|pages", "8|price", "9|released", "10|history" }, program.Query("select id, name from dataclass order by id"));
                Assert.Equal(new[] { "1|admin" }, program.Query("select id, initiator from version"));
                Assert.Equal(new[] { "1" }, program.Query("select version from indexedversion"));
                Assert.Equal(new[] { "301|Introduction, revised", "313|Shared title", "319|final", "321|Details" }, program.Query("select id, value from vp_string order by id"));
                Assert.Equal(new[] { "303|The first chapter." }, program.Query("select id, value from vp_text"));
                Assert.Equal(new[] { "305|000102030405" }, program.Query("select id, hex(value) from vp_binary"));
                Assert.Equal(new[] { "307|42" }, program.Query("select id, value from vp_int32"));
                Assert.Equal(new[] { "309|12.5" }, program.Query("select id, value from vp_decimal"));
                // Only the row's presence is checked; the stored datetime text is not compared.
                Assert.Single(program.Query("select id from vp_datetime where id = 311"));
                // Value 312 is attached to two nodes, so a shared value must be linked once per
                // node.
                Assert.Equal(new[] { "102", "103" }, program.Query("select node from nodedatavalue where datavalue = 312 order by node"));
                Assert.Equal(new[] { "103" }, program.Query("select node from nodedatavalue where datavalue = 320"));
            }
        }

        [Fact]
        public void ServerIndexesAVersionAddedWhileItRunsAndStopsAtEndOfInput()
        {
            using (ProgramFolder program = new ProgramFolder())
            {
                Assert.Equal(0, program.Run("create"));
                Assert.Equal(0, program.Run("init"));
                // Empty arguments start the server mode, which the test expects to keep running
                // while standard input stays open.
                Process server = program.Start("");
                try
                {
                    // After init the index holds version 1, so this waits for the running server
                    // to advance to 2 on its own.
                    Assert.True(program.WaitFor("select version from indexedversion", "2"), "Version 2 not indexed.\n" + program.Output);
                    string repository = Path.Combine(program.Folder, "repository.xml");
                    // Appends version 3 inside the root element while the server runs; the new
                    // version adds node 104 under 102 through a parent link, with one string value
                    // on it.
                    File.WriteAllText(repository, File.ReadAllText(repository).Replace("</repository>",
                        "<version number=\"3\" time=\"2026-12-03T10:00:00Z\" initiator=\"tester\"><node id=\"104\"/>"
                        + "<link id=\"240\" class=\"1\" source=\"102\" target=\"104\" parent=\"true\"/>"
                        + "<value id=\"330\" class=\"4\" owner=\"104\"><string id=\"331\">Appendix</string></value></version></repository>"));
                    // WaitFor tolerates the server holding the database or the row not existing
                    // yet, and polls until the row appears.
                    Assert.True(program.WaitFor("select id, parent, treeposition from node where id = 104", "104|102|AAAACAAACAAA"), "Node 104 was not indexed.\n" + program.Output);
                    Assert.True(program.WaitFor("select version from indexedversion", "3"), "Version 3 not indexed.\n" + program.Output);
                    // Joins node to value, value to value primitive, and primitive to string, to
                    // prove the new value is reachable from the node.
                    Assert.Equal(new[] { "104|331|Appendix" }, program.Query("select n.node, s.id, s.value from nodedatavalue n join datavaluevp d on d.datavalue = n.datavalue join vp_string s on s.id = d.valueprimitive where n.node = 104"));
                    Assert.Equal(new[] { "3|tester" }, program.Query("select id, initiator from version where id = 3"));
                    // Closing standard input is the stop signal under test.
                    server.StandardInput.Close();
                    Assert.True(server.WaitForExit(30000), "The server did not stop at end of input.\n" + program.Output);
                    // The parameterless wait also lets the asynchronous output readers finish, so
                    // Output is complete.
                    server.WaitForExit();
                    Assert.Equal(0, server.ExitCode);
                }
                finally
                {
                    // Kills the server if an assertion failed while it was still running.
                    ProgramFolder.Stop(server);
                }
            }
        }

        [Fact]
        public void UnknownArgumentPrintsTheUsageRunsNothingAndFails()
        {
            using (ProgramFolder program = new ProgramFolder())
            {
                // An unknown word after a valid command must fail the whole run, so even create is
                // not executed.
                Assert.NotEqual(0, program.Run("create bogus"));
                Assert.Contains("bogus", program.Output);
                // The usage lists shortcut, name and description per command; (?m) lets ^ match at
                // each line start.
                Assert.Matches(@"(?m)^\s*i\s+init\s+Builds the whole index from the repository's root node", program.Output);
                Assert.Matches(@"(?m)^\s*c\s+create\s+Creates the index database tables and indexes\.", program.Output);
                Assert.Matches(@"(?m)^\s*d\s+drop\s+Drops the index database tables and indexes\.", program.Output);
                // No tables means nothing ran before the bad argument was reported.
                Assert.Empty(program.Query(TablesQuery));
            }
        }

        [Fact]
        public void ScriptOptionWritesTheCreateSqlToTheFileAndCreatesNoTables()
        {
            using (ProgramFolder program = new ProgramFolder())
            {
                // The script path is relative to the working directory, which is the program
                // folder.
                Assert.Equal(0, program.Run("--script create.sql create"));
                Assert.Empty(program.Query(TablesQuery));
                string script = File.ReadAllText(Path.Combine(program.Folder, "create.sql"));
                string replay = Path.Combine(program.Folder, "replay.db");
                using (SqliteConnection connection = new SqliteConnection("Data Source=" + replay))
                {
                    connection.Open();
                    // Replaying the whole script at once into a fresh database must produce the
                    // same tables, which shows the script is complete and runnable.
                    using (SqliteCommand command = new SqliteCommand(script, connection)) command.ExecuteNonQuery();
                }
                Assert.Equal(Tables, ProgramFolder.Query(replay, TablesQuery));
            }
        }

        /// <summary>
        /// A copy of the program's build folder in which IndexServer.exe runs as a child process.
        /// </summary>
        private sealed class ProgramFolder : IDisposable
        {
            /// <summary>
            /// A new GUID-named temp folder per instance keeps tests from sharing files.
            /// </summary>
            public readonly string Folder = Path.Combine(Path.GetTempPath(), "index-program-" + Guid.NewGuid().ToString("N"));
            private readonly StringBuilder output = new StringBuilder();

            public ProgramFolder()
            {
                // BaseDirectory ends with a separator, and trimming it makes GetDirectoryName
                // return the parent rather than the folder itself. For .../tests/bin/Debug/net48
                // the configuration is Debug, and four steps up plus server/bin/Debug/net48 give
                // the program's build of the same configuration.
                string tests = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                string configuration = Path.GetFileName(Path.GetDirectoryName(tests));
                string build = Path.GetFullPath(Path.Combine(tests, "..", "..", "..", "..", "server", "bin", configuration, "net48"));
                Assert.True(File.Exists(Path.Combine(build, "IndexServer.exe")), "No program build in " + build);
                Directory.CreateDirectory(Folder);
                // Only top-level files are copied; subfolders of the build are not.
                foreach (string file in Directory.GetFiles(build))
                    File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }

            /// <summary>
            /// The handlers append from other threads, so reading takes the same lock.
            /// </summary>
            public string Output { get { lock (output) return output.ToString(); } }

            public Process Start(string arguments)
            {
                // Output is reset so that it reflects only the process started here.
                lock (output) output.Clear();
                Process process = new Process();
                // Standard input is redirected so tests can end it by closing it; both output
                // streams go into one buffer in arrival order.
                process.StartInfo = new ProcessStartInfo("mono", "IndexServer.exe " + arguments)
                {
                    WorkingDirectory = Folder, UseShellExecute = false,
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
                };
                // A null Data marks the end of a stream and is not recorded.
                DataReceivedEventHandler collect = (sender, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                process.OutputDataReceived += collect;
                process.ErrorDataReceived += collect;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                return process;
            }

            public int Run(string arguments)
            {
                Process process = Start(arguments);
                try
                {
                    // Closed at once so that a command line that reads input sees its end instead
                    // of waiting.
                    process.StandardInput.Close();
                    // A timeout fails the assertion, and the finally block still kills and
                    // disposes the process.
                    Assert.True(process.WaitForExit(90000), "IndexServer " + arguments + " did not finish.\n" + Output);
                    process.WaitForExit();
                    return process.ExitCode;
                }
                finally
                {
                    Stop(process);
                }
            }

            public static void Stop(Process process)
            {
                try
                {
                    // HasExited or Kill throw InvalidOperationException when the process was never
                    // started or exited in the meantime; that case is ignored, and the process is
                    // disposed either way.
                    if (!process.HasExited)
                    {
                        process.Kill();
                        process.WaitForExit(10000);
                    }
                }
                catch (InvalidOperationException) { }
                process.Dispose();
            }

            /// <summary>
            /// Polls the index for up to 30 s until the query returns exactly the row.
            /// </summary>
            public bool WaitFor(string sql, string row)
            {
                // Only exactly one row equal to the expected text counts, e.g. "2" matches only
                // while indexedversion holds the single value 2.
                Stopwatch watch = Stopwatch.StartNew();
                while (watch.Elapsed < TimeSpan.FromSeconds(30))
                {
                    // A SqliteException, such as a locked file or a table not yet created, counts
                    // as not ready, and polling continues every 250 ms.
                    try
                    {
                        List<string> rows = Query(sql);
                        if (rows.Count == 1 && rows[0] == row) return true;
                    }
                    catch (SqliteException) { }
                    Thread.Sleep(250);
                }
                return false;
            }

            public List<string> Query(string sql)
            {
                return Query(Path.Combine(Folder, "index.db"), sql);
            }

            /// <summary>
            /// Rows joined by '|'; keeps the WAL mode that Mono.Data.Sqlite would reset on open.
            /// </summary>
            public static List<string> Query(string database, string sql)
            {
                List<string> rows = new List<string>();
                using (SqliteConnection connection = new SqliteConnection("Data Source=" + database + ";Journal Mode=Wal"))
                {
                    connection.Open();
                    using (SqliteCommand command = new SqliteCommand(sql, connection))
                    using (SqliteDataReader reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            string[] columns = new string[reader.FieldCount];
                            // Values are converted with invariant culture so that 12.5 keeps its
                            // point; NULL arrives as DBNull and becomes an empty string.
                            for (int i = 0; i < columns.Length; i++) columns[i] = Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                            // Columns are joined in select order, e.g. id 307 and value 42 give
                            // "307|42".
                            rows.Add(string.Join("|", columns));
                        }
                }
                return rows;
            }

            public void Dispose()
            {
                // Deletion failures, such as files still held open by a process, are ignored so
                // that cleanup does not fail a test.
                try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
