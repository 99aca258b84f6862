/*
 * Builds SQL Server connection strings for three local named instances by reading saved logins
 * from an XML file beside the application and filling them into the shared format in Constant.
 * Each method loads the file afresh into a new DsDBConnection dataset and picks the first row
 * whose instance name matches. It decrypts that row's password through GlobalFunction.Decryption.
 * When the file is absent or no row matches, it falls back to the sa login with a fixed password.
 */
namespace Superior_Backup_Share
{
    using System.Data.SqlClient;
    using System.IO;
    using System.Linq;

    public static class ConnectionStringHelper
    {
        /// <summary>
        /// Only this method takes the catalog from the caller; the other two pin it to
        /// DBName.Account or DBName.Audit.
        /// </summary>
        public static SqlConnectionStringBuilder GetSPCConnection(string dbName)
        {
            DsDBConnection dsDbConnection = new DsDBConnection();
            string filePath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, Constant.ConnectionStringXMLFileName);

            // Without the file the dataset stays empty, so FirstOrDefault returns null and the
            // fallback branch runs instead of ReadXml failing on a missing file.
            if (File.Exists(filePath))
            {
                dsDbConnection.ReadXml(filePath);
            }

            // A row stored under the full (local)\SPC server name also matches, so either form in
            // the XML selects the SPC login; rows are checked in file order.
            var spcLoginInfo = dsDbConnection.ConnectionString.FirstOrDefault(s => s.SPCInstanceName == Constant.InstanceName_SPC || s.SPCInstanceName == @"(local)\SPC");

            if (spcLoginInfo == null)
            {
                return new SqlConnectionStringBuilder(string.Format(Constant.ConnectionString, Constant.InstanceName_SPC, dbName, "sa", "<spc-password>"));
            }
            else
            {
                // Data Source always comes from the constant instance name, not the matched row,
                // so both match forms yield (local)\SPC.
                return new SqlConnectionStringBuilder(string.Format(Constant.ConnectionString, Constant.InstanceName_SPC, dbName, spcLoginInfo.SPCLoginName, GlobalFunction.Decryption(spcLoginInfo.SPCPassword)));
            }
        }

        public static SqlConnectionStringBuilder GetSISGSTConnection()
        {
            DsDBConnection dsDbConnection = new DsDBConnection();
            string filePath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, Constant.ConnectionStringXMLFileName);
            if (File.Exists(filePath))
            {
                dsDbConnection.ReadXml(filePath);
            }

            // Only the bare instance name matches here, and the login columns keep their
            // SPC-prefixed names for every instance.
            var sisgstLoginInfo = dsDbConnection.ConnectionString.FirstOrDefault(s => s.SPCInstanceName == Constant.InstanceName_SISGST);           

            if (sisgstLoginInfo == null)
            {
                return new SqlConnectionStringBuilder(string.Format(Constant.ConnectionString, Constant.InstanceName_SISGST, DBName.Account, "sa", "<sis-password>"));
            }
            else
            {
                return new SqlConnectionStringBuilder(string.Format(Constant.ConnectionString, Constant.InstanceName_SISGST, DBName.Account, sisgstLoginInfo.SPCLoginName, GlobalFunction.Decryption(sisgstLoginInfo.SPCPassword)));
            }
        }

        public static SqlConnectionStringBuilder GetSISAUDITConnection()
        {
            DsDBConnection dsDbConnection = new DsDBConnection();
            string filePath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, Constant.ConnectionStringXMLFileName);
            if (File.Exists(filePath))
            {
                dsDbConnection.ReadXml(filePath);
            }

            // A row saved for SISGST is never picked here, because each instance needs its own
            // row.
            var sisauditLoginInfo = dsDbConnection.ConnectionString.FirstOrDefault(s => s.SPCInstanceName == Constant.InstanceName_SISAUDIT);

            if (sisauditLoginInfo == null)
            {
                return new SqlConnectionStringBuilder(string.Format(Constant.ConnectionString, Constant.InstanceName_SISAUDIT, DBName.Audit, "sa", "<sis-password>"));
            }
            else
            {
                return new SqlConnectionStringBuilder(string.Format(Constant.ConnectionString, Constant.InstanceName_SISAUDIT, DBName.Audit, sisauditLoginInfo.SPCLoginName, GlobalFunction.Decryption(sisauditLoginInfo.SPCPassword)));
            }
        }
    }
}
