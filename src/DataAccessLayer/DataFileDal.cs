using System.Collections.Generic;
using System.Data.SqlClient;

namespace DataAccessLayer
{
    /// <summary>
    /// A row of a table that holds one saved XML file per name.
    /// </summary>
    public class DataFileRow
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Reads the rows of one such table and deletes the rows handed to Remove when Save is called.
    /// </summary>
    public abstract class DataFileDal<TRow> where TRow : DataFileRow, new()
    {
        readonly string connectionString;
        readonly string table;
        readonly List<TRow> removed = new List<TRow>();

        protected DataFileDal(string connectionString, string table)
        {
            this.connectionString = connectionString;
            this.table = table;
        }

        public List<TRow> Search()
        {
            var rows = new List<TRow>();
            using (var con = new SqlConnection(connectionString))
            {
                con.Open();
                using (var reader = DalSave.Command(con, "SELECT Name FROM " + table).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(new TRow { Name = reader.GetString(0) });
                    }
                }
            }
            return rows;
        }

        public void Remove(List<TRow> rows)
        {
            removed.AddRange(rows);
        }

        public void Save()
        {
            using (var con = new SqlConnection(connectionString))
            {
                con.Open();
                foreach (var row in removed)
                {
                    DalSave.Command(con, "DELETE FROM " + table + " WHERE Name = @name", "@name", row.Name).ExecuteNonQuery();
                }
            }
            removed.Clear();
        }
    }
}
