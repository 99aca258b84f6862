/*
 * Defines the DataSet named DsData as nine typed tables, each built by a TypedDataTable from a row
 * factory lambda and name/type column pairs, and registers them all in the constructor. Every
 * nested row class reads its cells through TypedDataRow.Get, which casts the stored value and
 * throws StrongTypingException on DBNull. A caller should read a column that may be empty only
 * after its Is...Null method returns false, and tables without such methods expect every cell
 * filled. The row classes have internal constructors, so rows come only from their own table,
 * through NewRow or a load into it.
 */
using System;
using System.Data;

namespace Superior_Backup_Share
{
    /// <summary>
    /// The backup settings of Data.xml, and the rows that the service reads from the databases.
    /// </summary>
    public class DsData : DataSet
    {
        /// <summary>
        /// The name passed to the DataSet base becomes its DataSetName, which DataSet XML uses as
        /// the root element.
        /// </summary>
        public DsData() : base("DsData")
        {
            // Auto-property initializers run before this body, so every table already exists here;
            // Add also throws DuplicateNameException if two tables share a name, which keeps the
            // nine names distinct.
            Tables.Add(BackupItem);
            Tables.Add(AllDatabase);
            Tables.Add(DatabaseVersion);
            Tables.Add(AllDatabase_With_LatestAuditInfo);
            Tables.Add(BackupFolder);
            Tables.Add(BackupFolderSetting);
            Tables.Add(BackupFolderDay);
            Tables.Add(BackupFolderNetworkSetting);
            Tables.Add(AdvanceNetworkSetting);
        }

        /// <summary>
        /// Columns come as name, type pairs read two at a time by TypedDataTable: an odd count
        /// makes its loop index past the array's end, and a non-Type in a type slot fails its cast.
        /// </summary>
        public TypedDataTable<BackupItemRow> BackupItem { get; } = new TypedDataTable<BackupItemRow>("BackupItem", b => new BackupItemRow(b),
            "ItemName", typeof(string), "Activated", typeof(bool), "BackupAt", typeof(DateTime),
            "Sunday", typeof(bool), "Monday", typeof(bool), "Tuesday", typeof(bool), "Wednesday", typeof(bool),
            "Thursday", typeof(bool), "Friday", typeof(bool), "Saturday", typeof(bool),
            "DestinationPath", typeof(string), "AttachmentPath", typeof(string));

        public TypedDataTable<AllDatabaseRow> AllDatabase { get; } = new TypedDataTable<AllDatabaseRow>("AllDatabase", b => new AllDatabaseRow(b),
            "CompanyName", typeof(string), "DatabaseName", typeof(string), "DatabaseFileName", typeof(string));

        public TypedDataTable<DatabaseVersionRow> DatabaseVersion { get; } = new TypedDataTable<DatabaseVersionRow>("DatabaseVersion", b => new DatabaseVersionRow(b),
            "Major", typeof(int), "Revision", typeof(int));

        /// <summary>
        /// Shares CompanyName and DatabaseName with AllDatabase but has no DatabaseFileName column,
        /// so rows of the two tables are not interchangeable.
        /// </summary>
        public TypedDataTable<AllDatabase_With_LatestAuditInfoRow> AllDatabase_With_LatestAuditInfo { get; } = new TypedDataTable<AllDatabase_With_LatestAuditInfoRow>("AllDatabase_With_LatestAuditInfo", b => new AllDatabase_With_LatestAuditInfoRow(b),
            "CompanyName", typeof(string), "DatabaseName", typeof(string));

        public TypedDataTable<BackupFolderRow> BackupFolder { get; } = new TypedDataTable<BackupFolderRow>("BackupFolder", b => new BackupFolderRow(b),
            "FolderName", typeof(string));

        public TypedDataTable<BackupFolderSettingRow> BackupFolderSetting { get; } = new TypedDataTable<BackupFolderSettingRow>("BackupFolderSetting", b => new BackupFolderSettingRow(b),
            "DestinationFolder", typeof(string), "BackupAt", typeof(DateTime));

        public TypedDataTable<BackupFolderDayRow> BackupFolderDay { get; } = new TypedDataTable<BackupFolderDayRow>("BackupFolderDay", b => new BackupFolderDayRow(b),
            "Day", typeof(int), "Backup", typeof(bool));

        public TypedDataTable<BackupFolderNetworkSettingRow> BackupFolderNetworkSetting { get; } = new TypedDataTable<BackupFolderNetworkSettingRow>("BackupFolderNetworkSetting", b => new BackupFolderNetworkSettingRow(b),
            "DomainName", typeof(string), "UserName", typeof(string), "Password", typeof(string));

        public TypedDataTable<AdvanceNetworkSettingRow> AdvanceNetworkSetting { get; } = new TypedDataTable<AdvanceNetworkSettingRow>("AdvanceNetworkSetting", b => new AdvanceNetworkSettingRow(b),
            "DestinationPath", typeof(string), "DomainName", typeof(string), "UserName", typeof(string), "Password", typeof(string));

        public class BackupItemRow : TypedDataRow
        {
            internal BackupItemRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// If a row's ItemName cell is DBNull, this getter throws StrongTypingException with
            /// the message The value for column 'ItemName' in table 'BackupItem' is DBNull.
            /// </summary>
            public string ItemName { get { return Get<string>("ItemName"); } }
            public bool Activated { get { return Get<bool>("Activated"); } }
            /// <summary>
            /// A DBNull cell throws rather than yielding DateTime.MinValue, because Get checks
            /// IsNull before the unboxing cast.
            /// </summary>
            public DateTime BackupAt { get { return Get<DateTime>("BackupAt"); } }
            public bool Sunday { get { return Get<bool>("Sunday"); } }
            public bool Monday { get { return Get<bool>("Monday"); } }
            public bool Tuesday { get { return Get<bool>("Tuesday"); } }
            public bool Wednesday { get { return Get<bool>("Wednesday"); } }
            public bool Thursday { get { return Get<bool>("Thursday"); } }
            public bool Friday { get { return Get<bool>("Friday"); } }
            public bool Saturday { get { return Get<bool>("Saturday"); } }
            public string DestinationPath { get { return Get<string>("DestinationPath"); } }
            public string AttachmentPath { get { return Get<string>("AttachmentPath"); } }
        }

        public class AllDatabaseRow : TypedDataRow
        {
            internal AllDatabaseRow(DataRowBuilder builder) : base(builder) { }
            public string CompanyName { get { return Get<string>("CompanyName"); } }
            public string DatabaseName { get { return Get<string>("DatabaseName"); } }
            public string DatabaseFileName { get { return Get<string>("DatabaseFileName"); } }
        }

        public class DatabaseVersionRow : TypedDataRow
        {
            internal DatabaseVersionRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// Get unboxes with an int cast, so the cell must hold an Int32; the int column type
            /// given to DatabaseVersion makes a stored value one.
            /// </summary>
            public int Major { get { return Get<int>("Major"); } }
            public int Revision { get { return Get<int>("Revision"); } }
        }

        public class AllDatabase_With_LatestAuditInfoRow : TypedDataRow
        {
            internal AllDatabase_With_LatestAuditInfoRow(DataRowBuilder builder) : base(builder) { }
            public string CompanyName { get { return Get<string>("CompanyName"); } }
            public string DatabaseName { get { return Get<string>("DatabaseName"); } }
        }

        public class BackupFolderRow : TypedDataRow
        {
            internal BackupFolderRow(DataRowBuilder builder) : base(builder) { }
            public string FolderName { get { return Get<string>("FolderName"); } }
        }

        public class BackupFolderSettingRow : TypedDataRow
        {
            internal BackupFolderSettingRow(DataRowBuilder builder) : base(builder) { }
            public string DestinationFolder { get { return Get<string>("DestinationFolder"); } }
            public DateTime BackupAt { get { return Get<DateTime>("BackupAt"); } }
            /// <summary>
            /// Call before reading DestinationFolder: a null folder makes the getter throw instead
            /// of returning null.
            /// </summary>
            public bool IsDestinationFolderNull() { return IsNull("DestinationFolder"); }
            /// <summary>
            /// Same guard for BackupAt, whose DateTime getter cannot return null.
            /// </summary>
            public bool IsBackupAtNull() { return IsNull("BackupAt"); }
        }

        public class BackupFolderDayRow : TypedDataRow
        {
            internal BackupFolderDayRow(DataRowBuilder builder) : base(builder) { }
            public int Day { get { return Get<int>("Day"); } }
            public bool Backup { get { return Get<bool>("Backup"); } }
        }

        public class BackupFolderNetworkSettingRow : TypedDataRow
        {
            internal BackupFolderNetworkSettingRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// This row has no null checks at all, unlike AdvanceNetworkSettingRow, which has three
            /// on columns of the same names.
            /// </summary>
            public string DomainName { get { return Get<string>("DomainName"); } }
            public string UserName { get { return Get<string>("UserName"); } }
            public string Password { get { return Get<string>("Password"); } }
        }

        public class AdvanceNetworkSettingRow : TypedDataRow
        {
            internal AdvanceNetworkSettingRow(DataRowBuilder builder) : base(builder) { }
            public string DestinationPath { get { return Get<string>("DestinationPath"); } }
            public string DomainName { get { return Get<string>("DomainName"); } }
            public string UserName { get { return Get<string>("UserName"); } }
            public string Password { get { return Get<string>("Password"); } }
            /// <summary>
            /// DestinationPath, UserName and Password have null checks here but DomainName has
            /// none, so a row with an empty DomainName throws when it is read.
            /// </summary>
            public bool IsDestinationPathNull() { return IsNull("DestinationPath"); }
            public bool IsUserNameNull() { return IsNull("UserName"); }
            public bool IsPasswordNull() { return IsNull("Password"); }
        }
    }
}
