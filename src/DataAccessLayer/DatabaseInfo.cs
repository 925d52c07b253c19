/*
 * Holds the SQL Server, database and login that ConnectionStringBuilder and DalSave use to
 * connect.
 */
namespace DataAccessLayer
{
    public class DatabaseInfo
    {
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool WindowsAuthentication { get; set; }
        public bool InfoUpdated { get; set; }
    }
}
