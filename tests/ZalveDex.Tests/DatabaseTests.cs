/*
 * Runs the agent's database jobs (version record, saving profile and data files, FSRM status and
 * export to another database) against a live SQL Server, then reads the results back with plain
 * queries. Each test first writes a dbinfo file naming a database unique to the test instance,
 * calls one or more UpdationAgent methods in the order a tick would, and counts or reads rows. The
 * export test chains version, database and status updates before exporting, because the export
 * copies what those steps stored.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using XMLManager;
using Xunit;

namespace ZalveDex.Tests
{
    /// <summary>
    /// The database jobs against the SQL Server stand-in that tests/run starts.
    /// </summary>
    public class DatabaseTests
    {
        const string Server = "127.0.0.1,14330", User = "zalvedex", Password = "Stand-in#1";
        /// <summary>
        /// Every table the version update is expected to create; the tests check row counts across
        /// all of them.
        /// </summary>
        static readonly string[] Tables = { "tblFsrmStatus", "tblVersionInfo", "tblProfileInfo", "tblPatternInfo", "tblTagInfo", "tblTemplateInfo", "tblOneDriveSensitiveData", "tblODErrorInfo", "OneDriveServerDetails" };
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own database name.
        /// </summary>
        readonly string database = "ZalveDexTest" + Guid.NewGuid().ToString("N");

        public DatabaseTests()
        {
            // Runs before every test, since each test has its own instance.
            AgentFolder.Reset();
        }

        static void WriteDbInfo(string file, string database)
        {
            // Writes the lines in the order the agent reads them: a blank line, server, "0", user,
            // encrypted password and database name, as UTF-16.
            File.WriteAllLines(AgentFolder.In(file), new[] { "", Server, "0", User, SysazoEncryption.EncryptString(Password), database }, Encoding.Unicode);
        }

        /// <summary>
        /// Opens a fresh connection per call and returns ExecuteScalar's first column of the first
        /// row; it binds at most one parameter, and only when a name is given.
        /// </summary>
        static object Query(string database, string sql, string name = null, object value = null)
        {
            var cs = new SqlConnectionStringBuilder { DataSource = Server, InitialCatalog = database, UserID = User, Password = Password };
            using (var con = new SqlConnection(cs.ConnectionString))
            {
                con.Open();
                var cmd = new SqlCommand(sql, con);
                if (name != null)
                {
                    cmd.Parameters.AddWithValue(name, value);
                }
                return cmd.ExecuteScalar();
            }
        }

        static int Count(string database, string table)
        {
            // COUNT(*) comes back as an int, so the unboxing cast holds; the table name is
            // concatenated, so callers pass only names from this class.
            return (int)Query(database, "SELECT COUNT(*) FROM " + table);
        }

        [Fact]
        public void VersionUpdateCreatesTheRepositoryAndRecordsTheVersion()
        {
            WriteDbInfo("dbinfo.dat", database);

            new UpdationAgent().UpdateVersionInfo();

            // DB_ID yields NULL, read back as DBNull, when no database has that name, so this
            // asserts the database was created.
            Assert.NotEqual(DBNull.Value, Query("master", "SELECT DB_ID(@name)", "@name", database));
            foreach (var table in Tables)
            {
                // A fresh repository holds exactly one row, in tblVersionInfo; every other table
                // stays empty.
                Assert.Equal(table == "tblVersionInfo" ? 1 : 0, Count(database, table));
            }
            // The recorded version must match the file version of the assembly that holds
            // UpdationAgent.
            var version = FileVersionInfo.GetVersionInfo(typeof(UpdationAgent).Assembly.Location).FileVersion;
            Assert.Equal(version, Query(database, "SELECT Version FROM tblVersionInfo"));
        }

        [Fact]
        public void ChangedFilesAreSavedAndDeletedFilesRemoved()
        {
            WriteDbInfo("dbinfo.dat", database);
            AgentFolder.WriteProfile("FileServer", 1, "windows", "u", "p", "fs1");
            AgentFolder.WriteProfile("Cluster", 2, "wincluster", "u", "p", "fs2");
            AgentFolder.WriteProfile("Filer", 3, "netapp", "u", "p", "fs3");
            XMLGenerator.SaveXML(AgentFolder.In("Templates", "PII.xml"), new Template { Name = "PII" }, typeof(Template));
            XMLGenerator.SaveXML(AgentFolder.In("Tags", "Secret.xml"), new Tag { Name = "Secret" }, typeof(Tag));
            XMLGenerator.SaveXML(AgentFolder.In("Patterns", "SSN.xml"), new Pattern { Name = "SSN" }, typeof(Pattern));
            var agent = new UpdationAgent();

            agent.UpdateDatabase();

            // Three profiles are written but only two rows are expected, so one of the three host
            // types is not stored.
            Assert.Equal(2, Count(database, "tblProfileInfo"));
            // Identifies the Cluster row by the server it was written with.
            Assert.Contains("<Server>fs2</Server>", (string)Query(database, "SELECT Data FROM tblProfileInfo WHERE Name = @name", "@name", "Cluster"));
            Assert.Equal(1, Count(database, "tblTemplateInfo"));
            Assert.Equal(1, Count(database, "tblTagInfo"));
            Assert.Equal(1, Count(database, "tblPatternInfo"));

            // As on a tick: under Mono the enumerated paths end in '/' + name, so UpdateDataFiles
            // matches no file and clears every row; UpdateDatabase then saves the files still there.
            File.Delete(AgentFolder.In("Templates", "PII.xml"));
            agent.UpdateDataFiles();
            agent.UpdateDatabase();

            Assert.Equal(0, Count(database, "tblTemplateInfo"));
            Assert.Equal(2, Count(database, "tblProfileInfo"));
            Assert.Equal(1, Count(database, "tblTagInfo"));
            Assert.Equal(1, Count(database, "tblPatternInfo"));
        }

        [Fact]
        public void FsrmStatusRecordsTheAgentDdcType()
        {
            WriteDbInfo("dbinfo.dat", database);
            // Stores the value as an int in the registry.
            Registry.LocalMachine.CreateSubKey(@"Software\Sysazo\FileSystemAuditor").SetValue("Agent DDC Type", 3);

            new UpdationAgent().UpdateFsrmStatus();

            // The boxed value must be a byte, so the column must read back as SQL tinyint.
            Assert.Equal((byte)3, Query(database, "SELECT AgentDDCType FROM tblFsrmStatus"));
        }

        [Fact]
        public void ExportCopiesEveryTableIntoTheDatabaseDbinfoNames()
        {
            WriteDbInfo("dbinfo.dat", database);
            AgentFolder.WriteProfile("FileServer", 1, "windows", "u", "p", "fs1");
            XMLGenerator.SaveXML(AgentFolder.In("Tags", "Secret.xml"), new Tag { Name = "Secret" }, typeof(Tag));
            Registry.LocalMachine.CreateSubKey(@"Software\Sysazo\FileSystemAuditor").SetValue("Agent DDC Type", 2);
            var agent = new UpdationAgent();
            agent.UpdateVersionInfo();
            agent.UpdateDatabase();
            agent.UpdateFsrmStatus();
            foreach (var table in new[] { "tblOneDriveSensitiveData", "tblODErrorInfo", "OneDriveServerDetails", "tblTemplateInfo", "tblPatternInfo" })
            {
                // Writes the table's own name into both columns, giving each table exactly one
                // distinguishable row.
                Query(database, "INSERT INTO " + table + " (Name, Data) VALUES (@name, @name)", "@name", table);
            }
            var target = database + "New";
            // The export request names the current database as its source, while dbinfo.dat now
            // points at the new target.
            WriteDbInfo("ExportDBInfo.dat", database);
            WriteDbInfo("dbinfo.dat", target);

            // As on a tick: the files are saved into the new database before the export appends.
            agent.UpdateDatabase();
            agent.ExportDataToNewDbOnRequest();

            foreach (var table in Tables)
            {
                // Profile and tag rows appear twice in the target, once saved from the files and
                // once copied by the export; the version and status rows, and the five inserted
                // rows, appear once each, since no template or pattern files exist.
                Assert.Equal(table == "tblProfileInfo" || table == "tblTagInfo" ? 2 : 1, Count(target, table));
            }
            // The copied profile row must carry the same Data as the source.
            Assert.Equal(Query(database, "SELECT Data FROM tblProfileInfo"), Query(target, "SELECT Data FROM tblProfileInfo"));
            // The request file is consumed once the export has run.
            Assert.False(File.Exists(AgentFolder.In("ExportDBInfo.dat")));
        }

        [Fact]
        public void ExportWithoutTargetDbinfoLogsAndDropsTheRequest()
        {
            WriteDbInfo("ExportDBInfo.dat", database);

            new UpdationAgent().ExportDataToNewDbOnRequest();

            Assert.Contains("Target dbinfo.dat file not found", AgentFolder.ErrorLog("DbExportErrorLogs"));
            // Even a failed export removes the request file, so it is not retried.
            Assert.False(File.Exists(AgentFolder.In("ExportDBInfo.dat")));
        }
    }
}
