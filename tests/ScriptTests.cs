/*
 * Tests the import of scripts into the index database. Each test builds a Scenario from the base
 * repository, adds a customScripting element naming a scripts folder and a done folder, and builds
 * the index once. A static method then runs in a fresh application domain: it opens a Client,
 * feeds scripts through a poll, a ScriptProcessor or a ScriptReader, and reports outcomes with
 * Scenario.Set. The test afterwards checks those values, the files left in the folders and the
 * rows read back with Scenario.Query.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SCHEMA.ST4.Index.Core;
using SCHEMA.ST4.Index.Core.Client;
using SCHEMA.ST4.Index.Core.Custom;
using SCHEMA.ST4.Index.Messages;
using Xunit;

namespace SCHEMA.ST4.Index.Tests
{
    public class ScriptTests
    {
        /// <summary>
        /// Fixed times let the expected rows be built from the same values the script writes.
        /// </summary>
        private static readonly DateTime VersionTime = new DateTime(2026, 12, 2, 9, 30, 0);
        private static readonly DateTime Released = new DateTime(2026, 12, 3, 8, 15, 0);

        /// <summary>
        /// Deterministic bytes, so the assertion can rebuild the same array and compare it with the
        /// stored hex; each byte is i * 7 mod 251, e.g. index 36 gives 252 mod 251 = 1, so every
        /// byte lies in 0..250.
        /// </summary>
        private static byte[] Image()
        {
            byte[] bytes = new byte[70000];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)(i * 7 % 251);
            return bytes;
        }

        /// <summary>
        /// The customScripting directory; Done below is its moveDirectory, where imported scripts
        /// end up.
        /// </summary>
        private static string Scripts(string folder) { return Path.Combine(folder, "scripts"); }

        private static string Done(string folder) { return Path.Combine(folder, "done"); }

        private static Scenario CreateScenario()
        {
            // The base repository supplies the nodes, classes and items that the scripts add to or
            // delete.
            Scenario scenario = new Scenario(DatabaseTests.Classes + DatabaseTests.Version1);
            string config = Path.Combine(scenario.Folder, "app.config");
            // Inserts the customScripting element just before the closing support tag, which the
            // Scenario constructor writes once, so it joins the factory, connection and polling
            // elements.
            File.WriteAllText(config, File.ReadAllText(config).Replace("</support>",
                "<customScripting directory=\"" + Scripts(scenario.Folder) + "\" moveDirectory=\"" + Done(scenario.Folder) + "\" /></support>"));
            Directory.CreateDirectory(Scripts(scenario.Folder));
            // Builds the index once in its own domain, so each test starts with Version1 already
            // indexed.
            scenario.Run(DatabaseTests.CreateAndBuild);
            return scenario;
        }

        private static Client Open()
        {
            // Reads the current domain's configuration, so Open only works inside a method run by
            // Scenario.Run.
            ItemsInformation information = Scenario.Information;
            Client client = Client.CreateInstance(information);
            client.Processor.Load();
            information.ItemsFactory.Prepare(information);
            return client;
        }

        /// <summary>
        /// Adds the version already indexed, so the repository brings no changes; the test still
        /// expects Add to report true because the waiting script is imported during this poll.
        /// </summary>
        public static void PollWithoutChanges()
        {
            Client client = Open();
            Scenario.Set("handled", client.Add(client.Processor.LastIndexedVerson));
            client.Dispose();
        }

        [Fact]
        public void ScriptWrittenByScriptWriterIsImportedByAPollWithoutChangesAndMoved()
        {
            using (Scenario scenario = CreateScenario())
            {
                string script = Path.Combine(Scripts(scenario.Folder), "import.xml");
                // The script is read only after this block ends and the writer is disposed.
                using (ScriptWriter writer = new ScriptWriter(script))
                {
                    writer.AddVersion(2, VersionTime, "scripter");
                    // The database stores String, Binary, Double and Int32 as datatype 0, 2, 4 and
                    // 3, with isnodevalue 1 for the node classes and 0 for the link class.
                    writer.AddNodeDataClass(40, "subtitle", DataTypes.String);
                    writer.AddNodeDataClass(41, "thumbnail", DataTypes.Binary);
                    writer.AddNodeDataClass(42, "weight", DataTypes.Double);
                    writer.AddLinkDataClass(43, "note", DataTypes.Int32);
                    // Each primitive's two numbers are stored as modified and created, both 2
                    // here.
                    writer.WriteStartNode(101);
                    writer.WriteStartDataValue(500, 41);
                    writer.WriteValuePrimitive(501, 2, 2, new MemoryStream(Image()));
                    writer.WriteEndDataValue();
                    writer.WriteStartDataValue(502, 40);
                    writer.WriteValuePrimitive(503, 2, 2, "Script subtitle", false);
                    writer.WriteEndDataValue();
                    writer.WriteStartDataValue(504, 42);
                    writer.WriteValuePrimitive(505, 2, 2, 2.5.ToString(), false);
                    writer.WriteEndDataValue();
                    // Class 10 comes from the base repository; its value is expected in
                    // vp_datetime.
                    writer.WriteStartDataValue(506, 10);
                    writer.WriteValuePrimitive(507, 2, 2, Released.ToString(), false);
                    writer.WriteEndDataValue();
                    writer.WriteEndNode();
                    // Link 240 runs from node 101 to node 102 with the new link class 3, and is
                    // expected with isparent 0.
                    writer.AddLinkClass(3, "see also");
                    writer.AddLink(240, 3, 101, 102);
                    // Deletions aimed at base repository items; the relation delete removes node
                    // 103's link to data value 322, which node 102 keeps.
                    writer.DeleteLink(230);
                    writer.DeleteValuePrimitive(307);
                    writer.DeleteDataValue(306);
                    writer.DeleteNodeDataValueRelation(103, 322);
                }

                Dictionary<string, object> result = scenario.Run(PollWithoutChanges);

                Assert.Equal(true, result["handled"]);
                // An imported script leaves the scripts folder and reappears under the same name
                // in the done folder.
                Assert.False(File.Exists(script));
                Assert.True(File.Exists(Path.Combine(Done(scenario.Folder), "import.xml")));
                Assert.Equal(new[] { "2|" + VersionTime.ToString(CultureInfo.InvariantCulture) + "|scripter" }, scenario.Query("select id, time, initiator from version where id = 2"));
                Assert.Equal(new[] { "40|subtitle|0|1", "41|thumbnail|2|1", "42|weight|4|1", "43|note|3|0" },
                    scenario.Query("select id, name, datatype, isnodevalue from dataclass where id >= 40 order by id"));
                Assert.Equal(new[] { "500|41", "502|40", "504|42", "506|10" }, scenario.Query("select id, dataclass from datavalue where id >= 500 order by id"));
                Assert.Equal(new[] { "500", "502", "504", "506" }, scenario.Query("select datavalue from nodedatavalue where node = 101 and datavalue >= 500 order by datavalue"));
                Assert.Equal(new[] { "501|500", "503|502", "505|504", "507|506" }, scenario.Query("select valueprimitive, datavalue from datavaluevp where datavalue >= 500 order by datavalue"));
                Assert.Equal(new[] { "501|2|2|" + BitConverter.ToString(Image()).Replace("-", "") }, scenario.Query("select id, modified, created, hex(value) from vp_binary where id = 501"));
                Assert.Equal(new[] { "503|2|2|Script subtitle" }, scenario.Query("select id, modified, created, value from vp_string where id = 503"));
                Assert.Equal(new[] { "505|2.5" }, scenario.Query("select id, value from vp_double where id = 505"));
                Assert.Equal(new[] { "507|" + Released.ToString(CultureInfo.InvariantCulture) }, scenario.Query("select id, value from vp_datetime where id = 507"));
                Assert.Equal(new[] { "3|DAAA|see also" }, scenario.Query("select id, code, name from linkclass where id = 3"));
                Assert.Equal(new[] { "240|101|102|AAAABAAACAAA|BAAADAAA|0" }, scenario.Query("select id, source, target, treeposition, linkpath, isparent from link"));
                Assert.Equal(new[] { "2" }, scenario.Query("select childcount from node where id = 101"));
                Assert.Empty(scenario.Query("select id from vp_int32 where id = 307"));
                Assert.Empty(scenario.Query("select id from datavalue where id = 306"));
                Assert.Equal(new[] { "102" }, scenario.Query("select node from nodedatavalue where datavalue = 322"));
            }
        }

        /// <summary>
        /// Checked in this order by one ScriptProcessor: a primitive missing modified, a data value
        /// outside any node, a node nested in a node, and a valid script showing that checking goes
        /// on after refused files.
        /// </summary>
        private static readonly string[][] BadScripts =
        {
            new[] { "missing", "<node id='101'><dataValue id='600' dataClass='4'><valuePrimitive id='601' created='2'><data>skipped</data></valuePrimitive>"
                + "<valuePrimitive id='602' modified='2' created='2'><data>kept</data></valuePrimitive></dataValue></node>" },
            new[] { "outside", "<nodeDataClass id='44' name='before' type='String'/><dataValue id='610' dataClass='4'/><nodeDataClass id='45' name='after' type='String'/>" },
            new[] { "nested", "<node id='101'><dataValue id='620' dataClass='4'><valuePrimitive id='621' modified='2' created='2'><data>first</data></valuePrimitive></dataValue>"
                + "<node id='102'><dataValue id='622' dataClass='4'><valuePrimitive id='623' modified='2' created='2'><data>second</data></valuePrimitive></dataValue></node></node>" },
            new[] { "next", "<node id='102'><dataValue id='630' dataClass='4'><valuePrimitive id='631' modified='2' created='2'><data>next</data></valuePrimitive></dataValue></node>" },
        };

        public static void CheckBadScripts()
        {
            Client client = Open();
            // Scenario.Run sets this domain data before calling the method.
            string folder = (string)AppDomain.CurrentDomain.GetData("folder");
            ScriptProcessor processor = new ScriptProcessor(client, Scripts(folder), Done(folder), "*.xml");
            foreach (string[] script in BadScripts)
            {
                // Each body is wrapped in an import element; earlier refused files stay in the
                // folder while later ones are written and checked.
                File.WriteAllText(Path.Combine(Scripts(folder), script[0] + ".xml"), "<import>" + script[1] + "</import>");
                // Records applied or none from Check, or a ConfigurationException message, under
                // the script's name.
                try { Scenario.Set(script[0], processor.Check() ? "applied" : "none"); }
                catch (ConfigurationException e) { Scenario.Set(script[0], e.Message); }
            }
            client.Dispose();
        }

        [Fact]
        public void ScriptsWithMissingAttributesOrMisplacedElementsAreRefusedAtTheBadElement()
        {
            using (Scenario scenario = CreateScenario())
            {
                Dictionary<string, object> result = scenario.Run(CheckBadScripts);

                // The primitive without modified is skipped, its sibling 602 is stored, and the
                // script counts as applied.
                Assert.Equal("applied", result["missing"]);
                Assert.Equal(new[] { "602|kept" }, scenario.Query("select id, value from vp_string where id in (601, 602)"));
                // Refusal happens at the bad element: what precedes it, such as class 44 or data
                // value 620 with primitive 621, stays stored, and what follows does not.
                Assert.Contains("IS1505", (string)result["outside"]);
                Assert.Equal(new[] { "44" }, scenario.Query("select id from dataclass where id in (44, 45)"));
                Assert.Empty(scenario.Query("select id from datavalue where id = 610"));
                Assert.Contains("IS1503", (string)result["nested"]);
                Assert.Equal(new[] { "621|620" }, scenario.Query("select valueprimitive, datavalue from datavaluevp where datavalue in (620, 622)"));
                Assert.Equal(new[] { "101|620" }, scenario.Query("select node, datavalue from nodedatavalue where datavalue in (620, 622)"));
                Assert.Empty(scenario.Query("select id from vp_string where id = 623"));
                // Only the refused scripts stay in the scripts folder.
                Assert.Equal(new[] { "nested.xml", "outside.xml" }, Directory.GetFiles(Scripts(scenario.Folder)).Select(Path.GetFileName).OrderBy(n => n));
                Assert.Equal("applied", result["next"]);
                Assert.Equal(new[] { "102|631|next" }, scenario.Query("select n.node, v.id, v.value from vp_string v join datavaluevp r on r.valueprimitive = v.id join nodedatavalue n on n.datavalue = r.datavalue where v.id = 631"));
            }
        }

        /// <summary>
        /// Hands a whitespace-free script straight to a ScriptReader, outside the scripts folder;
        /// the data of binary class 6 ends right before its valuePrimitive end tag.
        /// </summary>
        public static void ReadCompactScript()
        {
            Client client = Open();
            string script = Path.Combine((string)AppDomain.CurrentDomain.GetData("folder"), "compact.xml");
            File.WriteAllText(script, "<import><node id='102'><dataValue id='640' dataClass='6'><valuePrimitive id='641' modified='2' created='2'><data>AAECAw==</data></valuePrimitive></dataValue>"
                + "<dataValue id='642' dataClass='4'><valuePrimitive id='643' modified='2' created='2'><data>after binary</data></valuePrimitive></dataValue></node></import>");
            new ScriptReader(client).Process(script);
            client.Dispose();
        }

        [Fact]
        public void BinaryValueEndingRightBeforeItsValuePrimitiveEndLeavesTheNextPrimitiveToTheReader()
        {
            using (Scenario scenario = CreateScenario())
            {
                scenario.Run(ReadCompactScript);

                // String value 643 still reaching data value 642 shows the reader did not consume
                // the primitive after the binary one.
                Assert.Equal(new[] { "641|00010203" }, scenario.Query("select id, hex(value) from vp_binary where id = 641"));
                Assert.Equal(new[] { "643|642|after binary" }, scenario.Query("select v.id, r.datavalue, v.value from vp_string v join datavaluevp r on r.valueprimitive = v.id where v.id = 643"));
            }
        }

        /// <summary>
        /// Relates two primitives to data value 650 and then deletes one relation, uses an
        /// undefined class, and adds node values that carry no ids of their own.
        /// </summary>
        public static void ReadWrittenValues()
        {
            Client client = Open();
            string script = Path.Combine((string)AppDomain.CurrentDomain.GetData("folder"), "values.xml");
            using (ScriptWriter writer = new ScriptWriter(script))
            {
                writer.AddNodeDataClass(40, "subtitle", DataTypes.String);
                writer.AddNodeDataClass(41, "caption", DataTypes.String);
                writer.WriteStartNode(101);
                writer.WriteStartDataValue(650, 4);
                writer.WriteValuePrimitive(651, 2, 2, "kept", false);
                writer.WriteValuePrimitive(652, 2, 2, "unrelated", false);
                writer.WriteEndDataValue();
                // Class 99 is not defined, so this data value and its primitive 655 are expected
                // to be skipped.
                writer.WriteStartDataValue(654, 99);
                writer.WriteValuePrimitive(655, 2, 2, "unknown class", false);
                writer.WriteEndDataValue();
                writer.WriteEndNode();
                // The primitives stored for node values are found by negative ids.
                writer.AddNodeValue(101, 41, 2, 2, "one");
                writer.AddNodeValue(102, 40, 2, 2, "two");
                writer.DeleteDataValueValuePrimitiveRelation(650, 652);
            }
            new ScriptReader(client).Process(script);
            client.Dispose();
        }

        [Fact]
        public void ValuesOfAnUnknownClassAreSkippedNodeValuesKeepTheirOwnIdsAndOneValueRelationIsDeleted()
        {
            using (Scenario scenario = CreateScenario())
            {
                scenario.Run(ReadWrittenValues);

                // Among ids of 650 and up only 651 stays related to 650: the relation to 652 is
                // deleted and nothing of 654 or 655 is stored.
                Assert.Equal(new[] { "651|650" }, scenario.Query("select valueprimitive, datavalue from datavaluevp where datavalue >= 650 or valueprimitive >= 650"));
                Assert.Empty(scenario.Query("select id from vp_string where id = 655"));
                Assert.Equal(new[] { "101|one", "102|two" }, scenario.Query("select n.node, v.value from vp_string v join datavaluevp r on r.valueprimitive = v.id join nodedatavalue n on n.datavalue = r.datavalue where v.id < 0 order by n.node"));
            }
        }
    }
}
