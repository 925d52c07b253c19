/*
 * Turns a DatabaseInfo into a SQL Server connection string for its named database, logging in with
 * Windows authentication or with the stored user name and password.
 */
using System.Data.SqlClient;

namespace DataAccessLayer
{
    public static class ConnectionStringBuilder
    {
        public static string BuildWithDatabase(DatabaseInfo dbInfo)
        {
            var builder = new SqlConnectionStringBuilder();
            builder.DataSource = dbInfo.ServerName;
            builder.InitialCatalog = dbInfo.DatabaseName;
            builder.IntegratedSecurity = dbInfo.WindowsAuthentication;
            // With Windows authentication on, UserID and Password stay unset, so any stored
            // credentials are ignored.
            if (!dbInfo.WindowsAuthentication)
            {
                builder.UserID = dbInfo.UserName;
                builder.Password = dbInfo.Password;
            }
            return builder.ConnectionString;
        }
    }
}
