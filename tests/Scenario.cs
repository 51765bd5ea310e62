using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Mono.Data.Sqlite;
using SCHEMA.ST4.Index.Core;

// Scenarios load and unload application domains and start server threads; one test at a time
// keeps Mono from unloading a domain while another one is busy.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SCHEMA.ST4.Index.Tests
{
    /// <summary>
    /// A temporary folder with a repository file, an index database and a configuration, and a
    /// fresh application domain for each run, so that every run gets its own Client and Processor.
    /// </summary>
    public sealed class Scenario : IDisposable
    {
        public const string Factory = "<factory assembly=\"ST4.Index.Core\" class=\"SCHEMA.ST4.Index.Core.Items.ItemsFactory\" />";
        public const string Connection = "<connection assembly=\"ST4.Stubs\" class=\"SCHEMA.ST4.Server.Host.RepositoryConnection\" user=\"admin\" password=\"admin\" />";
        public const string Polling = "<indexingParameters getDifferenceTimeout=\"00:00:00.2\" />";

        public readonly string Folder;

        /// <summary>
        /// Writes the repository file and the configuration; support holds the elements of the
        /// parameters/support section.
        /// </summary>
        public Scenario(string repository, string support = Factory + Connection + Polling)
        {
            Folder = Path.Combine(Path.GetTempPath(), "index-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            WriteRepository(repository);
            File.WriteAllText(Path.Combine(Folder, "app.config"),
                "<configuration><configSections><sectionGroup name=\"parameters\"><section name=\"support\" type=\"SCHEMA.ST4.Index.Core.ItemsSectionHandler, ST4.Index.Core\" /></sectionGroup></configSections>"
                + "<appSettings><add key=\"repositoryFile\" value=\"" + Path.Combine(Folder, "repository.xml") + "\" /><add key=\"indexDatabase\" value=\"" + Database + "\" /></appSettings>"
                + "<parameters><support>" + support + "</support></parameters></configuration>");
        }

        public string Database { get { return Path.Combine(Folder, "index.db"); } }

        /// <summary>
        /// Replaces the repository file; its time stamp moves on so the stand-in reads it again.
        /// </summary>
        public void WriteRepository(string repository)
        {
            string file = Path.Combine(Folder, "repository.xml");
            File.WriteAllText(file, "<repository user=\"admin\" password=\"admin\">" + repository + "</repository>");
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(File.Exists(Database) ? 2 : 0));
        }

        /// <summary>
        /// Runs a static method in a fresh application domain reading this scenario's
        /// configuration; what it stores with Set comes back as the result.
        /// </summary>
        public Dictionary<string, object> Run(CrossAppDomainDelegate action)
        {
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
            setup.ConfigurationFile = Path.Combine(Folder, "app.config");
            AppDomain domain = AppDomain.CreateDomain("scenario", null, setup);
            try
            {
                domain.SetData("folder", Folder);
                domain.DoCallBack(action);
                Dictionary<string, object> result = (Dictionary<string, object>)domain.GetData("result");
                return result ?? new Dictionary<string, object>();
            }
            finally
            {
                try { AppDomain.Unload(domain); } catch (CannotUnloadAppDomainException) { }
            }
        }

        /// <summary>
        /// The configuration section of the running domain, read through ItemsSectionHandler.
        /// </summary>
        public static ItemsInformation Information
        {
            get { return (ItemsInformation)ConfigurationManager.GetSection("parameters/support"); }
        }

        /// <summary>
        /// Stores a value of the running domain's result.
        /// </summary>
        public static void Set(string key, object value)
        {
            Dictionary<string, object> result = (Dictionary<string, object>)AppDomain.CurrentDomain.GetData("result");
            if (result == null) AppDomain.CurrentDomain.SetData("result", result = new Dictionary<string, object>());
            result[key] = value;
        }

        /// <summary>
        /// The rows a query on the index database returns, each as its columns joined by '|'.
        /// </summary>
        public List<string> Query(string sql)
        {
            List<string> rows = new List<string>();
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Database))
            {
                connection.Open();
                using (SqliteCommand command = new SqliteCommand(sql, connection))
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        string[] columns = new string[reader.FieldCount];
                        for (int i = 0; i < columns.Length; i++) columns[i] = Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
                        rows.Add(string.Join("|", columns));
                    }
            }
            return rows;
        }

        public void Dispose()
        {
            try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
