// Stand-in for SQL-DMO, SQL Server's COM library, which this machine lacks: only the members that
// the service calls. A backup is handed to the server as BACKUP DATABASE through SqlClient.
using System.Data.SqlClient;

namespace SQLDMO
{
    public enum SQLDMO_BACKUP_TYPE
    {
        SQLDMOBackup_Database = 0
    }

    public interface SQLServer
    {
        bool LoginSecure { get; set; }
        string Login { get; set; }
        string Password { get; set; }
        void Connect(string serverName);
        void DisConnect();
    }

    public class SQLServerClass : SQLServer
    {
        public bool LoginSecure { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }

        internal SqlConnection Connection { get; private set; }

        /// <summary>Logs in to the server, as SQL-DMO does, and keeps the connection until DisConnect.</summary>
        public void Connect(string serverName)
        {
            var builder = new SqlConnectionStringBuilder { DataSource = serverName, Pooling = false, IntegratedSecurity = LoginSecure };
            if (!LoginSecure)
            {
                builder.UserID = Login;
                builder.Password = Password;
            }
            Connection = new SqlConnection(builder.ConnectionString);
            Connection.Open();
        }

        public void DisConnect()
        {
            Connection.Close();
        }
    }

    public class Backup2Class
    {
        public string Database { get; set; }
        public SQLDMO_BACKUP_TYPE Action { get; set; }
        public bool Initialize { get; set; }
        public string BackupSetDescription { get; set; }
        public string BackupSetName { get; set; }
        public int PercentCompleteNotification { get; set; }
        /// <summary>The backup file, in SQL-DMO's bracketed list syntax: "[path]".</summary>
        public string Files { get; set; }

        public void SQLBackup(SQLServer server)
        {
            using (var command = new SqlCommand("BACKUP DATABASE @database TO DISK = @file WITH " + (Initialize ? "INIT" : "NOINIT")
                + ", NAME = @name, DESCRIPTION = @description", ((SQLServerClass)server).Connection))
            {
                command.Parameters.AddWithValue("@database", Database);
                command.Parameters.AddWithValue("@file", Files.Trim('[', ']'));
                command.Parameters.AddWithValue("@name", BackupSetName);
                command.Parameters.AddWithValue("@description", BackupSetDescription);
                command.ExecuteNonQuery();
            }
        }
    }
}
