/*
 * Catalog names used for the SISGST and SISAUDIT connections.
 */
namespace Superior_Backup_Share
{
    public class DBName
    {
        public const string Account = "Account";
        public const string Audit = "Audit";

        protected DBName()
        {
        }
    }
}
