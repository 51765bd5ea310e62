/*
 * End-to-end tests of the index client against a small repository, checking the SQLite tables it
 * fills. Each test builds a Scenario from repository XML, runs one of the static entry points
 * through scenario.Run, and reads results back with scenario.Query, which yields rows as strings
 * of columns joined by "|". The order is always build first, then optionally write a later
 * repository with WriteRepository and poll, then query. Values that Poll records with Scenario.Set
 * come back from Run as a dictionary keyed by the same names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SCHEMA.ST4.Index.Core;
using SCHEMA.ST4.Index.Core.Client;
using Xunit;

namespace SCHEMA.ST4.Index.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Link classes take ids 1 and 2 and data classes ids 4 to 12, one per value kind; the
        /// version fixtures name these ids in their class attributes, so changing an id here breaks
        /// every fixture that uses it.
        /// </summary>
        public const string Classes =
            "<linkClass id='1' name='chapter'/><linkClass id='2' name='reference'/>"
            + "<dataClass id='4' name='title' kind='String'/><dataClass id='5' name='body' kind='Text'/><dataClass id='6' name='image' kind='Binary'/>"
            + "<dataClass id='7' name='pages' kind='Int32'/><dataClass id='8' name='ratio' kind='Double'/><dataClass id='9' name='price' kind='Decimal'/>"
            + "<dataClass id='10' name='released' kind='DateTime'/><dataClass id='11' name='markup' kind='Xml'/><dataClass id='12' name='history' kind='History'/>";

        /// <summary>
        /// Builds root 100 with children 101 and 102 through parent links 200 and 210, and 103
        /// under 101 through 220; link 230 is a non-parent link from 102 to 103. Value 316 is a
        /// history of two strings, of which the build test expects only the last (321) in
        /// vp_string; value 322 belongs to 102 with 103 as a user, so it is expected on both nodes.
        /// </summary>
        public const string Version1 =
            "<version number='1' time='2026-12-01T10:00:00Z' initiator='admin'>"
            + "<node id='100'/><node id='101'/><node id='102'/><node id='103'/>"
            + "<link id='200' class='1' source='100' target='101' parent='true'/>"
            + "<link id='210' class='1' source='100' target='102' parent='true'/>"
            + "<link id='220' class='1' source='101' target='103' parent='true'/>"
            + "<link id='230' class='2' source='102' target='103'/>"
            + "<value id='300' class='4' owner='101'><string id='301'>Introduction</string></value>"
            + "<value id='302' class='5' owner='101'><text id='303'>Body text</text></value>"
            + "<value id='304' class='6' owner='102'><binary id='305'>AAECAw==</binary></value>"
            + "<value id='306' class='7' owner='102'><int32 id='307'>42</int32></value>"
            + "<value id='308' class='8' owner='103'><double id='309'>0.5</double></value>"
            + "<value id='310' class='9' owner='103'><decimal id='311'>12.5</decimal></value>"
            + "<value id='312' class='10' owner='103'><dateTime id='313'>2026-12-01T12:00:00Z</dateTime></value>"
            + "<value id='314' class='11' owner='103'><xml id='315'><p>Hi</p></xml></value>"
            + "<value id='316' class='12' owner='103'><history id='317'><value id='318' class='4'><string id='319'>draft</string></value><value id='320' class='4'><string id='321'>final</string></value></history></value>"
            + "<value id='322' class='4' owner='102'><users>103</users><string id='323'>Shared</string></value>"
            + "</version>";

        /// <summary>
        /// Renames primitive 301, adds node 104 with value 330 under 102, gives link 220 the new
        /// source 102 (moving 103 from 101 to 102) and deletes link 230.
        /// </summary>
        public const string Version2 =
            "<version number='2' time='2026-12-02T10:00:00Z' initiator='editor'>"
            + "<string id='301'>Preface</string>"
            + "<node id='104'/><link id='240' class='1' source='102' target='104' parent='true'/>"
            + "<value id='330' class='7' owner='104'><int32 id='331'>7</int32></value>"
            + "<link id='220' source='102'/>"
            + "<delete id='230'/>"
            + "</version>";

        /// <summary>
        /// Table names in ordinal order, space separated; they are compared as one string with both
        /// scripts and with sqlite_master, so order and spacing must match exactly.
        /// </summary>
        public const string Tables = "customvalue dataclass datavalue datavaluevp indexedversion link linkclass node nodedatavalue version "
            + "vp_binary vp_datetime vp_decimal vp_double vp_int32 vp_string vp_text vp_xml";

        /// <summary>
        /// Creates the index and builds it from the repository's root, as the program's init does.
        /// </summary>
        public static void CreateAndBuild()
        {
            ItemsInformation information = Scenario.Information;
            Client client = Client.CreateInstance(information);
            // The factory fills the command table; "create" must be looked up after this call, or
            // the indexer throws.
            CommandEntries commands = new CommandEntries();
            information.ItemsFactory.ProcessCommands(commands);
            commands["create"].Execute(null, null);
            // Set before Start, in the same order the program's init uses.
            client.Processor.InitLauf = true;
            client.Start();
            // null builds from the repository's root, so all of nodes 100 to 103 are indexed.
            client.BuildNewTree(null);
            client.Processor.insertInDb();
            // Recording the newest repository version here lets the next Poll start after it; the
            // build test expects indexedversion to hold 1.
            client.Processor.LastIndexedVerson = information.MaxVersion;
            client.Dispose();
        }

        /// <summary>
        /// Loads the index as the server's start does and fetches the repository's new versions
        /// twice, as the polling thread does.
        /// </summary>
        public static void Poll()
        {
            Poll(null);
        }

        /// <summary>
        /// Stores primitive 301 with the stamp of version 2, as a script import does, then polls.
        /// </summary>
        public static void PollAfterNewerStoredPrimitive()
        {
            // The stored primitive is changed after Prepare and before the first fetch, so the
            // fetch of version 2 meets a primitive already stamped 2; the shared-value test
            // expects "Imported" to survive rather than the repository's "Preface".
            Poll(information =>
            {
                // ContainsValuePrimitive gives a negative result for an item that lacks the
                // primitive, so only the holder of 301 is updated.
                foreach (Core.Items.IDataItem item in information.DataItems)
                    if (item.ContainsValuePrimitive(301) >= 0) item.Update(301, 2, "Imported");
            });
        }

        private static void Poll(Action<ItemsInformation> before)
        {
            ItemsInformation information = Scenario.Information;
            Client client = Client.CreateInstance(information);
            // Load reads the stored index state, LastIndexedVerson included, before the factory
            // prepares its items.
            client.Processor.Load();
            information.ItemsFactory.Prepare(information);
            // The hook runs on the prepared items, after loading and before any version is
            // fetched.
            if (before != null) before(information);
            // Each call starts from LastIndexedVerson as read at that moment; the second finds
            // nothing only if the first moved it forward, which is why the polling test expects
            // "first" true and "second" false.
            Scenario.Set("first", client.Add(client.Processor.LastIndexedVerson));
            Scenario.Set("second", client.Add(client.Processor.LastIndexedVerson));
            client.Dispose();
        }

        public static void CreateScript() { RunCommand("create", "create.sql"); }

        public static void DropScript() { RunCommand("drop", "drop.sql"); }

        /// <summary>
        /// With no script file the command runs against the database itself; the script test
        /// expects every table to be gone afterwards.
        /// </summary>
        public static void Drop() { RunCommand("d", null); }

        /// <summary>
        /// Runs a factory command as the program's command line does, with its script option when
        /// a script file is given.
        /// </summary>
        private static void RunCommand(string command, string script)
        {
            ItemsInformation information = Scenario.Information;
            Client client = Client.CreateInstance(information);
            CommandEntries commands = new CommandEntries();
            information.ItemsFactory.ProcessCommands(commands);
            InitCommands run = new InitCommands();
            // The command parses its own name as its argument at index 0 and adds its work to run;
            // nothing is executed until Run.
            commands[command].ProcessParameter(new[] { command }, 0, run);
            // Client.Writer is only set when a script is asked for; the script test expects no
            // tables after CreateScript, so with a writer the SQL goes to the file and not to the
            // database. The path uses the "folder" value of the current AppDomain's data.
            if (script != null) Client.Writer = new StreamWriter(Path.Combine((string)AppDomain.CurrentDomain.GetData("folder"), script));
            run.Run(Client.Writer);
            // Closing flushes the script before ScriptTables reads it back.
            if (Client.Writer != null) Client.Writer.Close();
            client.Dispose();
        }

        /// <summary>
        /// Collects the table named by each script line starting with statement: the text after the
        /// prefix up to the first space or semicolon. For "DROP TABLE IF EXISTS node;" that gives
        /// "node". Names are sorted ordinally so the result can be compared with Tables.
        /// </summary>
        private static string ScriptTables(Scenario scenario, string script, string statement)
        {
            List<string> names = new List<string>();
            foreach (string line in File.ReadAllLines(Path.Combine(scenario.Folder, script)))
                if (line.StartsWith(statement)) names.Add(line.Substring(statement.Length).Split(' ', ';')[0]);
            names.Sort(StringComparer.Ordinal);
            return string.Join(" ", names);
        }

        [Fact]
        public void InitialBuildStoresTheTreeLinksVersionsAndValuesOfEachKind()
        {
            using (Scenario scenario = new Scenario(Classes + Version1))
            {
                scenario.Run(CreateAndBuild);
                // Node 100 is expected with type r, the other three with type t; 103 lies two
                // levels down, so its tree position is the longest.
                Assert.Equal(new[] { "100|AAAA|r", "101|AAAABAAA|t", "102|AAAACAAA|t", "103|AAAABAAABAAA|t" }, scenario.Query("select id, treeposition, nodetype from node order by id"));
                Assert.Equal(new[] { "103|BAAABAAA" }, scenario.Query("select id, linkpath from node where id = 103"));
                // Only the non-parent link 230 is expected in the link table; the parent links
                // 200, 210 and 220 are not.
                Assert.Equal(new[] { "230|102|103" }, scenario.Query("select id, source, target from link"));
                Assert.Equal(new[] { "1|BAAA|chapter", "2|CAAA|reference" }, scenario.Query("select * from linkclass order by id"));
                Assert.Equal(new[] { "1|admin" }, scenario.Query("select id, initiator from version"));
                Assert.Equal(new[] { "1" }, scenario.Query("select version from indexedversion"));
                Assert.Equal(new[] { "4|title", "5|body", "6|image", "7|pages", "8|ratio", "9|price", "10|released", "11|markup", "12|history" }, scenario.Query("select id, name from dataclass order by id"));
                Assert.Equal(new[] { "301|Introduction", "321|final", "323|Shared" }, scenario.Query("select id, value from vp_string order by id"));
                Assert.Equal(new[] { "303|Body text" }, scenario.Query("select id, value from vp_text"));
                Assert.Equal(new[] { "305|00010203" }, scenario.Query("select id, hex(value) from vp_binary"));
                Assert.Equal(new[] { "307|42" }, scenario.Query("select id, value from vp_int32"));
                Assert.Equal(new[] { "309|0.5" }, scenario.Query("select id, value from vp_double"));
                Assert.Equal(new[] { "311|12.5" }, scenario.Query("select id, value from vp_decimal"));
                Assert.Single(scenario.Query("select id from vp_datetime where id = 313"));
                Assert.Equal(new[] { "315|<p>Hi</p>" }, scenario.Query("select id, value from vp_xml"));
                // Value 322 is owned by 102 and used by 103, so both nodes get a relation to it,
                // while its primitive 323 is related once, in datavaluevp.
                Assert.Equal(new[] { "102|322", "103|322" }, scenario.Query("select node, datavalue from nodedatavalue where datavalue = 322 order by node"));
                Assert.Equal(new[] { "323|322" }, scenario.Query("select valueprimitive, datavalue from datavaluevp where datavalue = 322"));
            }
        }

        [Fact]
        public void PollingBringsAChangedPrimitiveANewNodeAMovedNodeAndADeletedLinkIntoTheIndex()
        {
            using (Scenario scenario = new Scenario(Classes + Version1))
            {
                scenario.Run(CreateAndBuild);
                // The new repository file keeps version 1 and adds version 2, so polling sees only
                // version 2 as new.
                scenario.WriteRepository(Classes + Version1 + Version2);
                Dictionary<string, object> result = scenario.Run(Poll);
                Assert.True((bool)result["first"]);
                Assert.False((bool)result["second"]);
                // Primitive 301 keeps its created version 1 and takes modified version 2 from the
                // change.
                Assert.Equal(new[] { "301|2|1|Preface" }, scenario.Query("select id, modified, created, value from vp_string where id = 301"));
                Assert.Equal(new[] { "102|AAAACAAA|BAAA|100|210|3", "103|AAAACAAADAAA|BAAABAAA|102|220|0", "104|AAAACAAACAAA|BAAABAAA|102|240|0" },
                    scenario.Query("select id, treeposition, linkpath, parent, link, childcount from node where id >= 102 order by id"));
                // After the move, link 220 appears in the link table with source 102, while
                // deleted link 230 is gone.
                Assert.Equal(new[] { "220|102|103|AAAACAAADAAA|BAAABAAA|1" }, scenario.Query("select * from link"));
                Assert.Equal(new[] { "330|7|104" }, scenario.Query("select d.id, d.dataclass, n.node from datavalue d join nodedatavalue n on n.datavalue = d.id where d.id = 330"));
                Assert.Equal(new[] { "331|2|2|7|330" }, scenario.Query("select id, modified, created, value, datavalue from vp_int32 join datavaluevp on valueprimitive = id where id = 331"));
                Assert.Equal(new[] { "1|admin", "2|editor" }, scenario.Query("select id, initiator from version order by id"));
                Assert.Equal(new[] { "2" }, scenario.Query("select version from indexedversion"));
            }
        }

        [Fact]
        public void AMovedNodeKeepsTheNextLinkAndGivesItsDescendantsTheNewLinkPath()
        {
            // Adds a non-parent link 201 from 101 to 102, before the closing tag of version 1.
            string version1 = Version1.Replace("</version>", "<link id='201' class='2' source='101' target='102'/></version>");
            using (Scenario scenario = new Scenario(Classes + version1))
            {
                scenario.Run(CreateAndBuild);
                // Link 200 gets source 102, moving 101 and its subtree under 102, and new node 105
                // goes under 103 in the same version.
                scenario.WriteRepository(Classes + version1 + "<version number='2' time='2026-12-02T10:00:00Z' initiator='editor'>"
                    + "<link id='200' source='102'/><node id='105'/><link id='250' class='1' source='103' target='105' parent='true'/></version>");
                scenario.Run(Poll);
                // 103 and 105 are expected to follow 101 to its new place, each tree position and
                // link path one level longer than its parent's.
                Assert.Equal(new[] { "101|AAAACAAACAAA|BAAABAAA", "103|AAAACAAACAAABAAA|BAAABAAABAAA", "105|AAAACAAACAAABAAABAAA|BAAABAAABAAABAAA" },
                    scenario.Query("select id, treeposition, linkpath from node where id in (101, 103, 105) order by id"));
                Assert.Equal(new[] { "200|102|101", "201|101|102" }, scenario.Query("select id, source, target from link where id in (200, 201) order by id"));
            }
        }

        [Fact]
        public void PollingRemovesADeletedNodeWithItsLinksValuesAndPrimitives()
        {
            using (Scenario scenario = new Scenario(Classes + Version1))
            {
                scenario.Run(CreateAndBuild);
                // Deleting node 103 takes links 220 and 230 with it, as well as values 308 to 316
                // and their primitives.
                scenario.WriteRepository(Classes + Version1 + "<version number='2' time='2026-12-02T10:00:00Z' initiator='editor'><delete id='103'/></version>");
                scenario.Run(Poll);
                Assert.Equal(new[] { "100", "101", "102" }, scenario.Query("select id from node order by id"));
                Assert.Empty(scenario.Query("select id from link"));
                Assert.Equal(new[] { "300", "302", "304", "306", "322" }, scenario.Query("select id from datavalue order by id"));
                // Shared value 322 stays because its owner 102 remains; only its relation to the
                // deleted user 103 is removed.
                Assert.Equal(new[] { "102|322" }, scenario.Query("select node, datavalue from nodedatavalue where node = 103 or datavalue = 322"));
                Assert.Equal(new[] { "301", "323" }, scenario.Query("select id from vp_string order by id"));
                Assert.Empty(scenario.Query("select id from vp_double union select id from vp_decimal union select id from vp_datetime union select id from vp_xml"));
                Assert.Empty(scenario.Query("select valueprimitive from datavaluevp where datavalue between 308 and 316"));
            }
        }

        [Fact]
        public void SharedValueUsersChangeItsNodeRelationsAndANewerStoredPrimitiveIsKept()
        {
            using (Scenario scenario = new Scenario(Classes + Version1))
            {
                scenario.Run(CreateAndBuild);
                // The users element replaces 103 with 101 as the user of value 322, and the same
                // version renames primitive 301.
                scenario.WriteRepository(Classes + Version1 + "<version number='2' time='2026-12-02T10:00:00Z' initiator='editor'>"
                    + "<users owner='322'>101</users><string id='301'>Preface</string></version>");
                scenario.Run(PollAfterNewerStoredPrimitive);
                Assert.Equal(new[] { "101|322", "102|322" }, scenario.Query("select node, datavalue from nodedatavalue where datavalue = 322 order by node"));
                // The primitive stored with stamp 2 before polling wins over the repository's
                // change of the same version.
                Assert.Equal(new[] { "301|2|Imported" }, scenario.Query("select id, modified, value from vp_string where id = 301"));
                Assert.Equal(new[] { "2" }, scenario.Query("select version from indexedversion"));
            }
        }

        [Fact]
        public void ADataClassFirstSeenWhilePollingGetsTheTypeOfItsValues()
        {
            using (Scenario scenario = new Scenario(Classes + Version1))
            {
                scenario.Run(CreateAndBuild);
                // Data class 13 first appears in version 2, together with a value of its kind, so
                // the poll must add the class before storing the value.
                scenario.WriteRepository(Classes + Version1 + "<version number='2' time='2026-12-02T10:00:00Z' initiator='editor'>"
                    + "<dataClass id='13' name='share' kind='Double'/><value id='340' class='13' owner='102'><double id='341'>0.25</double></value></version>");
                scenario.Run(Poll);
                Assert.Equal(new[] { "341|0.25" }, scenario.Query("select id, value from vp_double where id = 341"));
                // The type column is expected to hold the numeric value of DataTypes.Double.
                Assert.Equal(new[] { "13|share|" + (int)DataTypes.Double + "|1" }, scenario.Query("select * from dataclass where id = 13"));
            }
        }

        [Fact]
        public void InitialBuildStoresTheValuesOfChildLinksWithTheLinkSourceNode()
        {
            // Values 340, 342 and 344 are owned by the parent links 210, 220 and 250, not by
            // nodes; link 260 is a second, non-parent path from 101 to 102.
            string linkValues = "<version number='2' time='2026-12-02T10:00:00Z' initiator='editor'>"
                + "<value id='340' class='4' owner='210'><string id='341'>Top</string></value>"
                + "<value id='342' class='4' owner='220'><string id='343'>Sub</string></value>"
                + "<node id='105'/><link id='250' class='1' source='102' target='105' parent='true'/><link id='260' class='2' source='101' target='102'/>"
                + "<value id='344' class='4' owner='250'><string id='345'>Reached</string></value></version>";
            using (Scenario scenario = new Scenario(Classes + Version1 + linkValues))
            {
                scenario.Run(CreateAndBuild);
                // Each link-owned value is expected with the link's source node and the link's id:
                // 340 with 100 and 210, 342 with 101 and 220, 344 with 102 and 250.
                Assert.Equal(new[] { "340|4|100|210|1", "342|4|101|220|1", "344|4|102|250|1" }, scenario.Query("select * from datavalue where id >= 340 order by id"));
                Assert.Equal(new[] { "100|340", "101|342", "102|344" }, scenario.Query("select node, datavalue from nodedatavalue where datavalue >= 340 order by datavalue"));
                Assert.Equal(new[] { "341|340|Top", "343|342|Sub", "345|344|Reached" }, scenario.Query("select id, datavalue, value from vp_string join datavaluevp on valueprimitive = id where id >= 340 order by id"));
            }
        }

        [Fact]
        public void CreateAndDropWithAScriptWriteTheSqlAndLeaveTheDatabaseAloneAndDropRemovesTheTables()
        {
            using (Scenario scenario = new Scenario(Classes + Version1))
            {
                // Lists every table in name order, the same order as Tables.
                const string tables = "select name from sqlite_master where type = 'table' order by name";
                scenario.Run(CreateScript);
                Assert.Equal(Tables, ScriptTables(scenario, "create.sql", "CREATE TABLE IF NOT EXISTS "));
                // The create script alone must leave the database without tables.
                Assert.Empty(scenario.Query(tables));
                scenario.Run(CreateAndBuild);
                scenario.Run(DropScript);
                Assert.Equal(Tables, ScriptTables(scenario, "drop.sql", "DROP TABLE IF EXISTS "));
                // Writing the drop script leaves all tables and the four indexed nodes in place;
                // only Drop removes them.
                Assert.Equal(Tables, string.Join(" ", scenario.Query(tables)));
                Assert.Equal(new[] { "4" }, scenario.Query("select count(*) from node"));
                scenario.Run(Drop);
                Assert.Empty(scenario.Query(tables));
            }
        }
    }
}
