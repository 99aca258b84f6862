/*
 * Holds shared string constants: local instance names, the positional connection string format
 * that ConnectionStringHelper fills, and XML file names.
 */
namespace Superior_Backup_Share
{
    public class Constant
    {
        // Instance Name
        public const string InstanceName_SPC = "SPC";
        public const string InstanceName_SISGST = "SISGST";
        public const string InstanceName_SISAUDIT = "SISAUDIT";

        // Connection String
        // 0 - Instance Name, 1 - DB Name, 2 - User ID, 3 - Password
        public const string ConnectionString = @"Pooling=False;Data Source=(local)\{0};Initial Catalog={1};User ID={2};Password={3}";
        /// <summary>
        /// ConnectionStringHelper resolves this name against the application's base directory.
        /// </summary>
        public const string ConnectionStringXMLFileName = "DBConnection.xml";
      
        // DataXMLFileName
        public const string BackupDataXMLFileName = "Data.xml";

        /// <summary>
        /// The protected constructor blocks direct instantiation while still allowing subclasses.
        /// </summary>
        protected Constant()
        {
        }
    }
}
