/*
 * Runs index-server jobs end to end inside scenarios. Each Scenario holds a repository XML and a
 * support configuration fragment. The static job methods run through Scenario.Run, apparently in
 * the scenario's own domain, since they read the folder from domain data. They hand results back
 * through Scenario.Set, and the facts then check those results together with SQL queries on the
 * index the job wrote. Most jobs either build the index first with DatabaseTests.CreateAndBuild
 * and then open it through serve, or drive the client steps by hand. They change the repository
 * with publish or WriteRepository between steps, so the order of calls inside each job is part of
 * what is tested.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Mono.Data.Sqlite;
using SCHEMA.ST4.Core;
using SCHEMA.ST4.Core.Data;
using SCHEMA.ST4.Index.Core;
using SCHEMA.ST4.Index.Core.Custom;
using SCHEMA.ST4.Index.Messages;
using Xunit;
using IndexClient = SCHEMA.ST4.Index.Core.Client.Client;

namespace SCHEMA.ST4.Index.Tests
{
    public class JobTests
    {
        /// <summary>
        /// The base configuration: factory, connection and polling fragments. Tests append further
        /// elements such as filters, plugins or cache settings, or edit it with Replace.
        /// </summary>
        private const string Support = Scenario.Factory + Scenario.Connection + Scenario.Polling;

        private const string FilterClasses =
            "<linkClass id='1' name='chapter'/><linkClass id='2' name='reference'/><linkClass id='3' name='appendix'/>"
            + "<dataClass id='4' name='title' kind='String'/><dataClass id='5' name='body' kind='Text'/><dataClass id='6' name='pages' kind='Int32'/>";

        /// <summary>
        /// A tree rooted at 100. Parent links go 100→101 (chapter), 100→102 (appendix), 102→103
        /// (chapter) and 100→104 (chapter). Link 240 (reference) is the only non-parent link.
        /// Values: title and body on 101, pages on 104, and a title on 103.
        /// </summary>
        private const string FilterVersion =
            "<version number='1' time='2026-12-01T10:00:00Z' initiator='admin'>"
            + "<node id='100'/><node id='101'/><node id='102'/><node id='103'/><node id='104'/>"
            + "<link id='200' class='1' source='100' target='101' parent='true'/>"
            + "<link id='210' class='3' source='100' target='102' parent='true'/>"
            + "<link id='220' class='1' source='102' target='103' parent='true'/>"
            + "<link id='230' class='1' source='100' target='104' parent='true'/>"
            + "<link id='240' class='2' source='101' target='104'/>"
            + "<value id='300' class='4' owner='101'><string id='301'>Intro</string></value>"
            + "<value id='302' class='5' owner='101'><text id='303'>Body</text></value>"
            + "<value id='304' class='6' owner='104'><int32 id='305'>42</int32></value>"
            + "<value id='306' class='4' owner='103'><string id='307'>Appendix</string></value>"
            + "</version>";

        /// <summary>
        /// Version 2 touches only string primitive 301 and sets it to "Changed".
        /// </summary>
        private const string ChangedTitle =
            "<version number='2' time='2026-12-02T10:00:00Z' initiator='editor'><string id='301'>Changed</string></version>";

        /// <summary>
        /// Version 2 adds node 104 and makes it a child of 100 through parent link 240.
        /// </summary>
        private const string NewNode =
            "<version number='2' time='2026-12-02T10:00:00Z' initiator='editor'>"
            + "<node id='104'/><link id='240' class='1' source='100' target='104' parent='true'/></version>";

        private static string folder
        {
            // Set as domain data, so it is only available inside a domain that was given "folder".
            get { return (string)AppDomain.CurrentDomain.GetData("folder"); }
        }

        /// <summary>
        /// Replaces the repository file from inside a scenario domain.
        /// </summary>
        private static void publish(string repository)
        {
            string file = Path.Combine(folder, "repository.xml");
            // Wraps the versions in a repository element that carries the admin credentials the
            // connection configuration uses.
            File.WriteAllText(file, "<repository user='admin' password='admin'>" + repository + "</repository>");
            // Pushes the timestamp ahead of now, so that this write looks newer than any earlier
            // one, even one made in the same second.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(2));
        }

        /// <summary>
        /// Whether the running index server has stored node 104 and has indexed up to version 2.
        /// </summary>
        private static bool indexedNewNode(IndexClient client)
        {
            // Both checks are needed: the node may already be stored before the indexed version is
            // recorded.
            return client.Processor.ItemsInformation.NodeItem.NodeExists(104) && client.Processor.LastIndexedVerson == 2;
        }

        private static bool waitFor(Func<bool> condition)
        {
            // Polls at most 200 times, 100 ms apart, which is about 20 seconds. The condition is
            // checked once more at the end so the result reflects the final state.
            for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        private static ItemsInformation section(string support)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml("<support>" + support + "</support>");
            // Builds the configuration section from an in-memory support element, as the handler
            // would from app.config. The parent and context arguments are null.
            return (ItemsInformation)new ItemsSectionHandler().Create(null, null, document.DocumentElement);
        }

        private static string key(string support)
        {
            // Assert.Throws fails the test unless exactly a ConfigurationException is thrown. Only
            // its key is returned for comparison.
            return Assert.Throws<ConfigurationException>(() => section(support)).Key;
        }

        /// <summary>
        /// Opens the index as the server does: client, Processor.Load and IItemsFactory.Prepare.
        /// </summary>
        private static IndexClient serve()
        {
            IndexClient client = IndexClient.CreateInstance(Scenario.Information);
            // Load must come before Prepare, because Prepare takes the ItemsInformation that the
            // loaded processor exposes.
            client.Processor.Load();
            client.Processor.ItemsInformation.ItemsFactory.Prepare(client.Processor.ItemsInformation);
            return client;
        }

        // Job 7: class filters

        [Fact]
        public void DeniedLinkAndDataClassesAreKeptOutOfTheInitialBuild()
        {
            string filters = "<linkClasses denied=\"linkClass[@name='reference' or @name='appendix']\"/><dataClasses denied=\"dataClass[@name='title']\"/>";
            using (Scenario scenario = new Scenario(FilterClasses + FilterVersion, Support + filters))
            {
                scenario.Run(DatabaseTests.CreateAndBuild);
                // Denying appendix cuts link 210, so 102 and its child 103 are dropped. That
                // leaves 100, 101 and 104.
                Assert.Equal(new[] { "100", "101", "104" }, scenario.Query("select id from node order by id"));
                // Parent links never show up in the link table in these builds. The only other
                // link, 240, is of the denied reference class.
                Assert.Empty(scenario.Query("select id from link"));
                Assert.Equal(new[] { "chapter" }, scenario.Query("select name from linkclass"));
                // Denying title removes values 300 and 306; 306 would be gone anyway, since its
                // owner 103 is dropped. Body 302 and pages 304 stay.
                Assert.Equal(new[] { "302", "304" }, scenario.Query("select id from datavalue order by id"));
                Assert.Equal(new[] { "101|302", "104|304" }, scenario.Query("select node, datavalue from nodedatavalue order by node"));
                Assert.Equal(new[] { "303|302", "305|304" }, scenario.Query("select valueprimitive, datavalue from datavaluevp order by valueprimitive"));
                Assert.Empty(scenario.Query("select id from vp_string"));
                Assert.Empty(scenario.Query("select id from dataclass where name = 'title'"));
            }
        }

        [Fact]
        public void AllowedClassesOverrideDeniedOnesAndAloneAdmitOnlyThemselves()
        {
            // Both link classes are denied, but appendix is also allowed, so it comes back. All
            // data classes are denied except title.
            string overriding = "<linkClasses denied=\"linkClass[@name='reference' or @name='appendix']\" allowed=\"linkClass[@name='appendix']\"/>"
                + "<dataClasses denied=\"dataClass\" allowed=\"dataClass[@name='title']\"/>";
            using (Scenario scenario = new Scenario(FilterClasses + FilterVersion, Support + overriding))
            {
                scenario.Run(DatabaseTests.CreateAndBuild);
                // With appendix readmitted, 102 and 103 return. The reference link 240 stays out,
                // so the link table remains empty.
                Assert.Equal(new[] { "100", "101", "102", "103", "104" }, scenario.Query("select id from node order by id"));
                Assert.Empty(scenario.Query("select id from link"));
                Assert.Equal(new[] { "300", "306" }, scenario.Query("select id from datavalue order by id"));
                Assert.Equal(new[] { "301", "307" }, scenario.Query("select id from vp_string order by id"));
                Assert.Empty(scenario.Query("select id from vp_text union select id from vp_int32"));
            }
            // With only allowed given, everything not selected is excluded. Here that means the
            // appendix and reference links and every data class except the Int32 one.
            string alone = "<linkClasses allowed=\"linkClass[@name='chapter']\"/><dataClasses allowed=\"dataClass[@kind='Int32']\"/>";
            using (Scenario scenario = new Scenario(FilterClasses + FilterVersion, Support + alone))
            {
                scenario.Run(DatabaseTests.CreateAndBuild);
                // Only chapter links remain, so 102 (reached by appendix) and 103 below it are
                // dropped, exactly as in the deny case.
                Assert.Equal(new[] { "100", "101", "104" }, scenario.Query("select id from node order by id"));
                Assert.Empty(scenario.Query("select id from link"));
                Assert.Equal(new[] { "304" }, scenario.Query("select id from datavalue"));
                // The union covers all three primitive tables and finds only the Int32 primitive
                // 305.
                Assert.Equal(new[] { "305" }, scenario.Query("select id from vp_int32 union select id from vp_string union select id from vp_text"));
            }
        }

        public static void InitWithBadExpressions()
        {
            using (LogCapture log = new LogCapture())
            {
                // The scenario's own configuration holds a malformed link filter, so creating the
                // client throws. The log capture also checks that the key was written to the log.
                Scenario.Set("thrown", Assert.Throws<ConfigurationException>(() => IndexClient.CreateInstance(Scenario.Information)).Key);
                Scenario.Set("logged", log.Containing("IS0012").Length > 0);
                // A second client with a valid configuration supplies the schema that Init needs.
                IndexClient client = IndexClient.CreateInstance(section(Support));
                Schema schema = client.ST4Session.Schema;
                List<string> keys = new List<string>();
                // Each malformed expression is set up and initialised on its own. A filter that
                // raised nothing is recorded as "none", so the expected array also catches filters
                // that fail silently.
                foreach (string filter in new[] { "<linkClasses denied='linkClass['/>", "<linkClasses allowed='linkClass['/>",
                    "<dataClasses denied='dataClass['/>", "<dataClasses allowed='dataClass['/>" })
                {
                    try
                    {
                        section(Scenario.Factory + filter).Init(schema);
                        keys.Add("none");
                    }
                    catch (ConfigurationException ex)
                    {
                        keys.Add(ex.Key);
                    }
                }
                Scenario.Set("keys", keys.ToArray());
                client.Dispose();
            }
        }

        [Fact]
        public void MalformedFilterExpressionsGiveIS0012ForLinkAndIS0018ForDataClasses()
        {
            using (Scenario scenario = new Scenario(FilterClasses + FilterVersion, Support + "<linkClasses denied='linkClass['/>"))
            {
                Dictionary<string, object> result = scenario.Run(InitWithBadExpressions);
                Assert.Equal("IS0012", result["thrown"]);
                Assert.Equal(true, result["logged"]);
                // Link-class filters report IS0012 whether denied or allowed is broken; data-class
                // filters report IS0018.
                Assert.Equal(new[] { "IS0012", "IS0012", "IS0018", "IS0018" }, (string[])result["keys"]);
            }
        }

        // Job 8: plugins from configuration

        private const string Plugins = "<plugins>"
            + "<customIndexing assembly='ST4.Index.Tests' class='SCHEMA.ST4.Index.Tests.RecordingIndexing'/>"
            + "<initialise assembly='ST4.Index.Tests' class='SCHEMA.ST4.Index.Tests.MarkCommand' parameterName='mark' parameterShortcut='m'/>"
            + "<searching name='finder' assembly='ST4.Index.Tests' class='SCHEMA.ST4.Index.Tests.FinderSearch'/>"
            + "</plugins>";

        /// <summary>
        /// Order matters here. Plugin commands are added before the factory registers its own
        /// commands. Arguments are then parsed, and only after that is the initial build done by
        /// hand: set InitLauf, Start, BuildNewTree, insertInDb, then record the indexed version.
        /// </summary>
        public static void CommandLineAndInitialBuildWithPlugins()
        {
            ItemsInformation information = Scenario.Information;
            Scenario.Set("searching", ((ICustomSearching)information.SearchingPlugins["finder"]).Description);
            IndexClient client = IndexClient.CreateInstance(information);
            CommandEntries entries = new CommandEntries();
            foreach (CommandEntry plugin in information.InitToolPlugins) entries.Add(plugin);
            information.ItemsFactory.ProcessCommands(entries);
            string[] args = { "create", "m", "yes" };
            InitCommands commands = new InitCommands();
            // Each entry's ProcessParameter returns the last index it consumed, and the loop's i++
            // steps past it. "m" takes "yes" as its parameter, so the loop visits "create" and "m"
            // only.
            for (int i = 0; i < args.Length; i++) i = entries[args[i]].ProcessParameter(args, i, commands);
            commands.Run(null);
            // MarkCommand builds this as full name/shortcut=parameter, which is "mark/m=yes".
            Scenario.Set("marked", MarkCommand.Marked);
            client.Processor.InitLauf = true;
            client.Start();
            client.BuildNewTree(null);
            client.Processor.insertInDb();
            client.Processor.LastIndexedVerson = information.MaxVersion;
            // Calls is static, so it holds only what happened in this domain.
            Scenario.Set("calls", RecordingIndexing.Calls.ToArray());
            client.Dispose();
        }

        public static void PollWithPlugins()
        {
            IndexClient client = serve();
            // Add runs twice, and the second call reads LastIndexedVerson again after the first
            // has moved it on. The expected calls show one difference batch per call: version 2,
            // then version 3.
            client.Add(client.Processor.LastIndexedVerson);
            client.Add(client.Processor.LastIndexedVerson);
            Scenario.Set("calls", RecordingIndexing.Calls.ToArray());
            client.Dispose();
        }

        [Fact]
        public void PluginsFromConfigurationRunFromTheCommandLineAndSeeTheBuildAndEachPolledBatch()
        {
            // The plugins element is appended after an indexingParameters element that sets
            // maxObtaindedObjects to 1.
            string support = Scenario.Factory + Scenario.Connection + "<indexingParameters maxObtaindedObjects='1'/>" + Plugins;
            using (Scenario scenario = new Scenario(DatabaseTests.Classes + DatabaseTests.Version1, support))
            {
                Dictionary<string, object> built = scenario.Run(CommandLineAndInitialBuildWithPlugins);
                Assert.Equal("finds nothing", built["searching"]);
                Assert.Equal("mark/m=yes", built["marked"]);
                string[] calls = (string[])built["calls"];
                Assert.Equal("start", calls.First());
                Assert.Equal("end", calls.Last());
                // The build is reported as a single difference: exactly one start and one end,
                // around all the ids.
                Assert.Single(calls, "start");
                Assert.Single(calls, "end");
                // Assert.Subset takes the superset first, so this checks that every listed id was
                // reported during the build, whatever else was reported too.
                Assert.Subset(new HashSet<string>(calls), new HashSet<string> { "100", "101", "102", "103", "230", "300", "301" });
                Assert.Equal(new[] { "1" }, scenario.Query("select version from indexedversion"));

                // Version 2 changes the title; version 3 is NewNode renumbered, so the repository
                // holds two versions to poll.
                scenario.WriteRepository(DatabaseTests.Classes + DatabaseTests.Version1 + ChangedTitle
                    + NewNode.Replace("number='2'", "number='3'"));
                string[] polled = (string[])scenario.Run(PollWithPlugins)["calls"];
                // The first batch carries the title value and its primitive. The second carries
                // the new node, its link and its parent 100.
                Assert.Equal(new[] { "start", "300", "301", "end", "start", "104", "240", "100", "end" }, polled);
                Assert.Equal(new[] { "Changed" }, scenario.Query("select value from vp_string where id = 301"));
                Assert.Equal(new[] { "AAAADAAA" }, scenario.Query("select treeposition from node where id = 104"));
            }
        }

        [Fact]
        public void BadPluginEntriesAreRejectedWithTheirKeys()
        {
            string tests = "assembly='ST4.Index.Tests' class='SCHEMA.ST4.Index.Tests.";
            Assert.Equal("IS1525", key(Scenario.Factory + "<plugins><customIndexing assembly='ST4.Index.Tests'/></plugins>"));
            Assert.Equal("IS1526", key(Scenario.Factory + "<plugins><customIndexing " + tests + "FinderSearch'/></plugins>"));
            Assert.Equal("IS1070", key(Scenario.Factory + "<plugins><initialise " + tests + "MarkCommand' parameterName='mark'/></plugins>"));
            Assert.Equal("IS1071", key(Scenario.Factory + "<plugins><initialise " + tests + "Missing' parameterName='mark' parameterShortcut='m'/></plugins>"));
            Assert.Null(section(Scenario.Factory + "<plugins><initialise " + tests + "FinderSearch' parameterName='mark' parameterShortcut='m'/></plugins>").InitToolPlugins);
            Assert.Equal("IS1072", key(Scenario.Factory + "<plugins><searching " + tests + "FinderSearch'/></plugins>"));
            Assert.Equal("IS1073", key(Scenario.Factory + "<plugins><searching name='finder' " + tests + "RecordingIndexing'/></plugins>"));
            Assert.Equal("IS1073", key(Scenario.Factory + "<plugins><searching name='finder' " + tests + "FinderSearch'/>"
                + "<searching name='finder' " + tests + "FinderSearch'/></plugins>"));
        }

        // Job 4: read-only start

        public static void StartReadOnly()
        {
            // True starts the server read-only. The sleep gives any background indexing time to
            // run, so the checks below are meaningful.
            Host.StartServer(true);
            Thread.Sleep(1500);
            IndexClient client = IndexClient.CreateInstance(null);
            Scenario.Set("node", client.Processor.ItemsInformation.NodeItem.NodeExists(104));
            Scenario.Set("version", client.Processor.LastIndexedVerson);
            Scenario.Set("query processor", SCHEMA.ST4.Index.Server.Connection.QueryProcessor != null);
            Host.StopServer();
        }

        public static void StartWriting()
        {
            Host.StartServer(false);
            IndexClient client = IndexClient.CreateInstance(null);
            // The writing start must index version 2 within the waitFor timeout of about 20
            // seconds.
            Scenario.Set("indexed", waitFor(() => indexedNewNode(client)));
            Host.StopServer();
        }

        [Fact]
        public void ReadOnlyStartLoadsButIndexesNothingWhereAWritingStartDoes()
        {
            using (Scenario scenario = new Scenario(DatabaseTests.Classes + DatabaseTests.Version1))
            {
                scenario.Run(DatabaseTests.CreateAndBuild);
                scenario.WriteRepository(DatabaseTests.Classes + DatabaseTests.Version1 + NewNode);
                Dictionary<string, object> readOnly = scenario.Run(StartReadOnly);
                // The repository already holds version 2 with node 104, yet the read-only start
                // neither stores it nor moves past version 1, while the query processor still
                // comes up.
                Assert.Equal(false, readOnly["node"]);
                Assert.Equal(1L, readOnly["version"]);
                Assert.Equal(true, readOnly["query processor"]);
                Assert.Equal(true, scenario.Run(StartWriting)["indexed"]);
                Assert.Equal(new[] { "AAAADAAA" }, scenario.Query("select treeposition from node where id = 104"));
            }
        }

        // Job 9: search watchdog

        public static void WatchSearchCommands()
        {
            Processor processor = IndexClient.CreateInstance(Scenario.Information).Processor;
            // Each flag is set only if its thread is aborted. The threads sleep forever, so an
            // abort is the only way out of Sleep.
            bool[] aborted = new bool[2];
            Thread[] threads = new Thread[2];
            SqliteConnection[] connections = new SqliteConnection[2];
            for (int i = 0; i < 2; i++)
            {
                int n = i;
                // n captures the loop value. A lambda using i would see its final value.
                threads[i] = new Thread(() =>
                {
                    try { Thread.Sleep(Timeout.Infinite); }
                    catch (ThreadAbortException) { aborted[n] = true; }
                });
                threads[i].IsBackground = true;
                threads[i].Start();
                // In-memory SQLite connections, so the check of whether they were closed needs no
                // database file.
                connections[i] = new SqliteConnection("Data Source=:memory:");
                connections[i].Open();
            }
            processor.StartSearchCommand(threads[0], new SqliteCommand("select 1", connections[0]));
            // The second command is removed right after it is registered. The watchdog must leave
            // that thread and its connection alone.
            processor.RemoveSearchCommand(processor.StartSearchCommand(threads[1], new SqliteCommand("select 2", connections[1])));
            // With a maximum command time of half a second, the first thread should be aborted
            // well within the ten-second join.
            Scenario.Set("ended", threads[0].Join(10000));
            // Waits past the maximum command time again, so that the removed command has had time
            // to be killed if removal had no effect.
            Thread.Sleep(1200);
            Scenario.Set("aborted", aborted[0]);
            Scenario.Set("closed", connections[0].State == ConnectionState.Closed);
            Scenario.Set("spared", threads[1].IsAlive && !aborted[1] && connections[1].State == ConnectionState.Open);
            // Cleans up what the watchdog was meant to spare, so no sleeping thread or open
            // connection outlives the job.
            threads[1].Abort();
            connections[1].Close();
        }

        [Fact]
        public void SearchCommandPastMaxCommandTimeIsClosedAndAbortedUnlessRemoved()
        {
            using (Scenario scenario = new Scenario(DatabaseTests.Classes + DatabaseTests.Version1, Support + "<searchParameters maxCommandTime='00:00:00.5'/>"))
            {
                Dictionary<string, object> result = scenario.Run(WatchSearchCommands);
                Assert.Equal(true, result["ended"]);
                Assert.Equal(true, result["aborted"]);
                Assert.Equal(true, result["closed"]);
                Assert.Equal(true, result["spared"]);
            }
        }

        // Job 10: pause and continue

        public static void PauseAndContinue()
        {
            IndexClient client = serve();
            client.Start();
            // Lets the started client begin polling before Pause, so the test pauses a running
            // client and not one that is still idle.
            Thread.Sleep(500);
            client.Pause();
            Thread.Sleep(300);
            publish(DatabaseTests.Classes + DatabaseTests.Version1 + NewNode);
            // Leaves the paused client time to notice the new file if it were still polling.
            // "paused" is true only if something was indexed anyway.
            Thread.Sleep(1500);
            Scenario.Set("paused", client.Processor.ItemsInformation.NodeItem.NodeExists(104) || client.Processor.LastIndexedVerson != 1);
            // Continue is expected to log on again, which shows up as a new, non-zero security
            // token.
            long token = client.ST4Session.SecurityToken;
            client.Continue();
            Scenario.Set("logged on again", client.ST4Session.SecurityToken != token && client.ST4Session.SecurityToken != 0);
            Scenario.Set("continued", waitFor(() => indexedNewNode(client)));
            client.Dispose();
        }

        [Fact]
        public void PausedClientIndexesNothingUntilItContinues()
        {
            using (Scenario scenario = new Scenario(DatabaseTests.Classes + DatabaseTests.Version1))
            {
                scenario.Run(DatabaseTests.CreateAndBuild);
                Dictionary<string, object> result = scenario.Run(PauseAndContinue);
                Assert.Equal(false, result["paused"]);
                Assert.Equal(true, result["logged on again"]);
                Assert.Equal(true, result["continued"]);
                Assert.Equal(new[] { "AAAADAAA" }, scenario.Query("select treeposition from node where id = 104"));
            }
        }

        // Job 11: node cache

        public static void PollWithNodeCache()
        {
            IndexClient client = serve();
            Scenario.Set("loaded in advance", client.Processor.NodeDescriptors.Count);
            client.Add(client.Processor.LastIndexedVerson);
            client.Dispose();
        }

        public static void MoveThenAddAChildWithNodeCache()
        {
            IndexClient client = serve();
            // Version 2 changes only the source of link 200, which moves part of the tree before
            // version 3 adds a child under 103.
            string moved = DatabaseTests.Classes + DatabaseTests.Version1 + "<version number='2' time='2026-12-02T10:00:00Z' initiator='editor'><link id='200' source='102'/></version>";
            publish(moved);
            client.Add(client.Processor.LastIndexedVerson);
            publish(moved + "<version number='3' time='2026-12-03T10:00:00Z' initiator='editor'><node id='105'/><link id='250' class='1' source='103' target='105' parent='true'/></version>");
            client.Add(client.Processor.LastIndexedVerson);
            client.Dispose();
        }

        [Fact]
        public void NodeCacheLoadsDescriptorsFromTheIndexToPlaceNewChildren()
        {
            using (Scenario scenario = new Scenario(DatabaseTests.Classes + DatabaseTests.Version1))
            {
                scenario.Run(DatabaseTests.CreateAndBuild);
                string config = Path.Combine(scenario.Folder, "app.config");
                // Adds the cache element to the app.config that CreateAndBuild wrote, so only the
                // later polling run sees it.
                File.WriteAllText(config, File.ReadAllText(config).Replace("<support>", "<support><cache node='100'/>"));
                scenario.WriteRepository(DatabaseTests.Classes + DatabaseTests.Version1
                    + "<version number='2' time='2026-12-02T10:00:00Z' initiator='editor'><node id='105'/><node id='106'/>"
                    + "<link id='260' class='1' source='103' target='105' parent='true'/>"
                    + "<link id='270' class='1' source='100' target='106' parent='true'/></version>");
                // Serving does not load any descriptors ahead of time. They are read from the
                // index only when the difference needs them.
                Assert.Equal(0, scenario.Run(PollWithNodeCache)["loaded in advance"]);
                // 105 joins 103 and 106 joins 100, so the child counts stored for both parents go
                // up.
                Assert.Equal(new[] { "100|3", "103|1" }, scenario.Query("select id, childcount from node where id in (100, 103) order by id"));
                Assert.Equal(new[] { "105|AAAABAAABAAABAAA|BAAABAAABAAA|t", "106|AAAADAAA|BAAA|t" },
                    scenario.Query("select id, treeposition, linkpath, nodetype from node where id > 104 order by id"));
            }
            using (Scenario scenario = new Scenario(DatabaseTests.Classes + DatabaseTests.Version1, Support + "<cache node='100'/>"))
            {
                scenario.Run(DatabaseTests.CreateAndBuild);
                scenario.Run(MoveThenAddAChildWithNodeCache);
                // 105's tree position and link path are 103's after the move plus one more
                // segment. So the child was placed from 103's moved position, not from a stale
                // cached one.
                Assert.Equal(new[] { "103|AAAACAAACAAABAAA|BAAABAAABAAA", "105|AAAACAAACAAABAAABAAA|BAAABAAABAAABAAA" },
                    scenario.Query("select id, treeposition, linkpath from node where id in (103, 105) order by id"));
            }
        }

        // Job 12: object cache

        public static void ReadThroughTheCacheAndPoll()
        {
            IndexClient client = serve();
            Id id = new Id(301, typeof(StringValuePrimitive));
            // The first read fills the object cache before the repository changes.
            string before = ((StringValuePrimitive)ObjectStore.GetObjectById(id)).Value;
            publish(DatabaseTests.Classes + DatabaseTests.Version1 + ChangedTitle);
            // Both reads give the old value, since the second one is served from the cache even
            // though the file now holds "Changed".
            Scenario.Set("served", before + "/" + ((StringValuePrimitive)ObjectStore.GetObjectById(id)).Value);
            client.Add(client.Processor.LastIndexedVerson);
            // Called before reading again, after the difference has been processed, so that the
            // next read returns the new value.
            client.ST4Session.InitThread();
            Scenario.Set("invalidated", ((StringValuePrimitive)ObjectStore.GetObjectById(id)).Value);
            client.Dispose();
        }

        [Fact]
        public void ObjectCacheServesReadDataUntilADifferenceInvalidatesIt()
        {
            using (Scenario scenario = new Scenario(DatabaseTests.Classes + DatabaseTests.Version1))
            {
                scenario.Run(DatabaseTests.CreateAndBuild);
                Dictionary<string, object> result = scenario.Run(ReadThroughTheCacheAndPoll);
                Assert.Equal("Introduction/Introduction", result["served"]);
                Assert.Equal("Changed", result["invalidated"]);
                Assert.Equal(new[] { "301|2|Changed" }, scenario.Query("select id, modified, value from vp_string where id = 301"));
            }
            // onlyPlugins is switched on by editing the existing indexingParameters element.
            // Invalidation must still happen in that mode.
            using (Scenario scenario = new Scenario(DatabaseTests.Classes + DatabaseTests.Version1, Support.Replace("<indexingParameters ", "<indexingParameters onlyPlugins='true' ")))
            {
                scenario.Run(DatabaseTests.CreateAndBuild);
                Assert.Equal("Changed", scenario.Run(ReadThroughTheCacheAndPoll)["invalidated"]);
            }
        }

        // Job 13: section handler and server log

        public static void ReadServerLog()
        {
            string file = Path.Combine(folder, "server.log");
            // The listener writes server.log in the scenario folder. ServerLog is expected to read
            // that file back.
            TextWriterTraceListener listener = new TextWriterTraceListener(file);
            Trace.Listeners.Add(listener);
            try
            {
                Processor processor = IndexClient.CreateInstance(Scenario.Information).Processor;
                SCHEMA.Commons.Logging.Log.Info("first marker");
                // Filters on "marker" so that other startup lines in the log do not affect the
                // count.
                Scenario.Set("first", processor.ServerLog.Cast<string>().Where(l => l.Contains("marker")).ToArray());
                SCHEMA.Commons.Logging.Log.Info("second marker");
                Scenario.Set("second", processor.ServerLog.Cast<string>().Where(l => l.Contains("marker")).ToArray());
            }
            finally
            {
                // Removing and closing the listener in finally releases the file and stops later
                // log calls from reaching it, even when an assertion fails.
                Trace.Listeners.Remove(listener);
                listener.Close();
            }
        }

        [Fact]
        public void ServerLogReadsTheTraceFileAndLoggingGoesOnAfterwards()
        {
            using (Scenario scenario = new Scenario(DatabaseTests.Classes + DatabaseTests.Version1))
            {
                Dictionary<string, object> result = scenario.Run(ReadServerLog);
                // Log lines end in the form level, bracketed logger name, then message.
                Assert.Single((string[])result["first"], l => l.EndsWith("INFO [-] first marker"));
                string[] second = (string[])result["second"];
                Assert.Equal(2, second.Length);
                Assert.EndsWith("first marker", second[0]);
                Assert.EndsWith("second marker", second[1]);
            }
        }

        [Fact]
        public void SectionHandlerRejectsAMissingSectionAndAFactoryThatCannotBeLoaded()
        {
            // A null section node gives IS0001.
            Assert.Equal("IS0001", Assert.Throws<ConfigurationException>(() => new ItemsSectionHandler().Create(null, null, null)).Key);
            // IS0011 covers both a factory class that does not exist and a class that exists but
            // is not a factory.
            Assert.Equal("IS0011", key("<factory assembly='ST4.Index.Core' class='SCHEMA.ST4.Index.Core.Items.NoFactory'/>"));
            Assert.Equal("IS0011", key("<factory assembly='ST4.Index.Tests' class='SCHEMA.ST4.Index.Tests.RecordingIndexing'/>"));
        }

        // Job 15: a wrong password

        public static void StartWithWrongPassword()
        {
            using (LogCapture log = new LogCapture())
            {
                ItemsInformation information = Scenario.Information;
                // The wrong password fails at logon with IS0008, and the client is then not marked
                // as initialised.
                Scenario.Set("thrown", Assert.Throws<ConfigurationException>(() => IndexClient.CreateInstance(information)).Key);
                Scenario.Set("created", IndexClient.IsInitialized);
                CommandEntries commands = new CommandEntries();
                information.ItemsFactory.ProcessCommands(commands);
                // The factory's create command is run directly as well. It must only log IS0008
                // and write nothing, which the empty node and version tables confirm.
                commands["create"].Execute(null, null);
                Scenario.Set("logged", log.Containing("IS0008").Length);
            }
        }

        [Fact]
        public void WrongPasswordIsLoggedAsIS0008AndNothingIsIndexed()
        {
            // Only the password in the connection fragment is changed; factory and polling stay as
            // in Support.
            string support = Scenario.Factory + Scenario.Connection.Replace("password=\"admin\"", "password=\"wrong\"") + Scenario.Polling;
            using (Scenario scenario = new Scenario(DatabaseTests.Classes + DatabaseTests.Version1, support))
            {
                Dictionary<string, object> result = scenario.Run(StartWithWrongPassword);
                Assert.Equal("IS0008", result["thrown"]);
                Assert.Equal(false, result["created"]);
                Assert.NotEqual(0, result["logged"]);
                Assert.Empty(scenario.Query("select id from node"));
                Assert.Empty(scenario.Query("select id from version"));
            }
        }
    }
}
