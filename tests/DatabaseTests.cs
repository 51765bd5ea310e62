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
        public const string Classes =
            "<linkClass id='1' name='chapter'/><linkClass id='2' name='reference'/>"
            + "<dataClass id='4' name='title' kind='String'/><dataClass id='5' name='body' kind='Text'/><dataClass id='6' name='image' kind='Binary'/>"
            + "<dataClass id='7' name='pages' kind='Int32'/><dataClass id='8' name='ratio' kind='Double'/><dataClass id='9' name='price' kind='Decimal'/>"
            + "<dataClass id='10' name='released' kind='DateTime'/><dataClass id='11' name='markup' kind='Xml'/><dataClass id='12' name='history' kind='History'/>";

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
        /// Creates the index and builds it from the repository's root, as the program's init does.
        /// </summary>
        public static void CreateAndBuild()
        {
            ItemsInformation information = Scenario.Information;
            Client client = Client.CreateInstance(information);
            CommandEntries commands = new CommandEntries();
            information.ItemsFactory.ProcessCommands(commands);
            commands["create"].Execute(null, null);
            client.Processor.InitLauf = true;
            client.Start();
            client.BuildNewTree(null);
            client.Processor.insertInDb();
            client.Processor.LastIndexedVerson = information.MaxVersion;
            client.Dispose();
        }

        [Fact]
        public void InitialBuildStoresTheTreeLinksVersionsAndValuesOfEachKind()
        {
            using (Scenario scenario = new Scenario(Classes + Version1))
            {
                scenario.Run(CreateAndBuild);
                Assert.Equal(new[] { "100|AAAA|r", "101|AAAABAAA|t", "102|AAAACAAA|t", "103|AAAABAAABAAA|t" }, scenario.Query("select id, treeposition, nodetype from node order by id"));
                Assert.Equal(new[] { "103|BAAABAAA" }, scenario.Query("select id, linkpath from node where id = 103"));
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
                Assert.Equal(new[] { "102|322", "103|322" }, scenario.Query("select node, datavalue from nodedatavalue where datavalue = 322 order by node"));
                Assert.Equal(new[] { "323|322" }, scenario.Query("select valueprimitive, datavalue from datavaluevp where datavalue = 322"));
            }
        }
    }
}
