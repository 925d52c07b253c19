using System;
using System.Data.SqlClient;

namespace DataAccessLayer
{
    public class DalSave : IDalSave
    {
        // Every table the agent writes or the export copies, each created when it is missing.
        // Name is no key: the export appends the old database's rows to those the new one holds.
        static readonly string[] Tables =
        {
            "tblFsrmStatus (AgentDDCType tinyint)",
            "tblVersionInfo (Version nvarchar(64))",
            "tblProfileInfo (Name nvarchar(256), Data nvarchar(max))",
            "tblPatternInfo (Name nvarchar(256), Data nvarchar(max))",
            "tblTagInfo (Name nvarchar(256), Data nvarchar(max))",
            "tblTemplateInfo (Name nvarchar(256), Data nvarchar(max))",
            "tblOneDriveSensitiveData (Name nvarchar(256), Data nvarchar(max))",
            "tblODErrorInfo (Name nvarchar(256), Data nvarchar(max))",
            "OneDriveServerDetails (Name nvarchar(256), Data nvarchar(max))"
        };

        readonly DatabaseInfo dbInfo;

        public DalSave(DatabaseInfo dbInfo)
        {
            this.dbInfo = dbInfo;
        }

        public void CreateRepository()
        {
            var master = new SqlConnectionStringBuilder(ConnectionStringBuilder.BuildWithDatabase(dbInfo));
            master.InitialCatalog = "master";
            using (var con = new SqlConnection(master.ConnectionString))
            {
                con.Open();
                if (Command(con, "SELECT DB_ID(@name)", "@name", dbInfo.DatabaseName).ExecuteScalar() is DBNull)
                {
                    // A database name cannot be a parameter, so it goes in as a quoted identifier.
                    Command(con, "CREATE DATABASE [" + dbInfo.DatabaseName.Replace("]", "]]") + "]").ExecuteNonQuery();
                }
            }
            using (var con = Open())
            {
                foreach (var table in Tables)
                {
                    var name = table.Substring(0, table.IndexOf(' '));
                    Command(con, "IF OBJECT_ID(N'" + name + "', N'U') IS NULL CREATE TABLE " + table).ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Saves a version string, an FSRM status byte, or a Profile, Template, Tag or Pattern,
        /// keeping one row of each kind (one per name for the XML files).
        /// </summary>
        public void SaveData(object data, ref object recordsAffected)
        {
            using (var con = Open())
            {
                if (data is string)
                {
                    recordsAffected = Upsert(con, "UPDATE tblVersionInfo SET Version = @value",
                        "INSERT INTO tblVersionInfo (Version) VALUES (@value)", "@value", data);
                }
                else if (data is byte)
                {
                    recordsAffected = Upsert(con, "UPDATE tblFsrmStatus SET AgentDDCType = @value",
                        "INSERT INTO tblFsrmStatus (AgentDDCType) VALUES (@value)", "@value", data);
                }
                else
                {
                    var type = data.GetType();
                    var table = "tbl" + type.Name + "Info";
                    var writer = new System.IO.StringWriter();
                    new System.Xml.Serialization.XmlSerializer(type).Serialize(writer, data);
                    recordsAffected = Upsert(con, "UPDATE " + table + " SET Data = @data WHERE Name = @name",
                        "INSERT INTO " + table + " (Name, Data) VALUES (@name, @data)",
                        "@name", type.GetProperty("Name").GetValue(data), "@data", writer.ToString());
                }
            }
        }

        SqlConnection Open()
        {
            var con = new SqlConnection(ConnectionStringBuilder.BuildWithDatabase(dbInfo));
            con.Open();
            return con;
        }

        static int Upsert(SqlConnection con, string update, string insert, params object[] parameters)
        {
            var count = Command(con, update, parameters).ExecuteNonQuery();
            return count > 0 ? count : Command(con, insert, parameters).ExecuteNonQuery();
        }

        /// <summary>
        /// Makes a command for the SQL with the given name and value pairs as its parameters.
        /// </summary>
        internal static SqlCommand Command(SqlConnection con, string sql, params object[] parameters)
        {
            var cmd = new SqlCommand(sql, con);
            for (int i = 0; i < parameters.Length; i += 2)
            {
                cmd.Parameters.AddWithValue((string)parameters[i], parameters[i + 1] ?? DBNull.Value);
            }
            return cmd;
        }
    }
}
