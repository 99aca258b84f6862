using System;
using System.Data;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Data.SqlClient;
using System.Configuration;
using System.Timers;

using System.IO;
using Ionic.Zip;
using System.Net;
using SQLDMO;
using System.Linq;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.Remoting;
using Microsoft.Win32;
using Superior_Backup_Share;

namespace Superior_Backup_Service
{
    public class Superior_Backup_Service : ServiceBase
    {
        [Flags]
        enum ProgramData
        {
            None = 0,
            Tax = 1,
            Secretary = 2,
            TimeCost = 4,
            Account = 8,
            Audit = 16,
            OtherFolder = 32
        }

        DsDBConnection dsDBConnection = new DsDBConnection();
        /// <summary>
        /// The items planned for curDate. It is built once per day in InitializeBackupWork and
        /// stays fixed from that read for the rest of the day.
        /// </summary>
        ProgramData toDoBackup;
        /// <summary>
        /// The items that have finished for curDate. Each bit is set in a finally block, so a
        /// failed backup also counts as done and is not run again that day.
        /// </summary>
        ProgramData doneBackup;

        private System.Timers.Timer timer1;
        /// <summary>
        /// The date of the current plan, whose weekday also names the rotating backup files. It
        /// starts as default(DateTime), which never equals today, so the first pass always starts a
        /// plan.
        /// </summary>
        DateTime curDate;
        /// <summary>
        /// Taken by both the deferred first pass in OnStart and timer1_Elapsed, so two passes never
        /// change the flag fields at the same time.
        /// </summary>
        readonly object passLock = new object();
        
        private System.ComponentModel.Container components = null;

        public Superior_Backup_Service()
        {
            InitializeComponent();
        }

        // The main entry point for the process
        static void Main()
        {
            try
            {
                // Remoting is configured from the service executable's own .config file. Any
                // failure is ignored, so the service still starts without it.
                RemotingConfiguration.Configure(typeof(Superior_Backup_Service).Assembly.Location + ".config", false);
            }
            catch
            { }

            ServiceBase.Run(new ServiceBase[] { new Superior_Backup_Service() });
        }

        private void InitializeComponent()
        {
            System.Configuration.AppSettingsReader configurationAppSettings = new System.Configuration.AppSettingsReader();
            this.timer1 = new System.Timers.Timer();
            ((System.ComponentModel.ISupportInitialize)(this.timer1)).BeginInit();
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = ((double)(configurationAppSettings.GetValue("timer1.Interval", typeof(System.Double))));
            this.timer1.Elapsed += new System.Timers.ElapsedEventHandler(this.timer1_Elapsed);
            // 
            // Superior_Backup_Service
            // 
            this.CanPauseAndContinue = true;
            this.ServiceName = "Superior Backup Service";
            ((System.ComponentModel.ISupportInitialize)(this.timer1)).EndInit();

        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Set things in motion so your service can do its work.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            PublishComponents();
            // OnStart must return quickly to the service control manager, so the first pass is
            // deferred by one minute onto a pool thread. Meanwhile the timer, enabled in
            // InitializeComponent, ticks on its own schedule; passLock lets one pass run at a time.
            Task.Delay(TimeSpan.FromMinutes(1)).ContinueWith(_ =>
            {
                lock (passLock)
                    InitializeBackupWork();
            });            
        }

        /// <summary>
        /// Stop this service.
        /// </summary>
        protected override void OnStop()
        {
            UnpublishComponents();
        }

        /// <summary>
        /// Handles one BackupItem row chosen by QueryData, where databaseName is the row's
        /// ItemName. Tax, Secretary and TimeCost share this path and are marked done in the finally
        /// below. Account and Audit go to their own methods, which mark themselves.
        /// </summary>
        private void BackupDatabase(string databaseName, DsData.BackupItemRow row)
        {
            try
            {
                // The destination must exist before the SQL backup and the zip writes below can
                // put files in it.
                if (!Directory.Exists(row.DestinationPath))
                {
                    Directory.CreateDirectory(row.DestinationPath);
                }

                if (databaseName == "Tax" || databaseName == "Secretary" || databaseName == "TimeCost")
                {
                    try
                    {
                        // There is one file per weekday. ItemName "Tax" on a Monday gives
                        // "BackupTax Monday.dat", so the folder keeps a week of backups and each
                        // file is replaced seven days later.
                        string fileName = string.Format("Backup{0} {1}.dat", row.ItemName, curDate.DayOfWeek);
                        string destinationPath = Path.Combine(row.DestinationPath, fileName);

                        SqlConnectionStringBuilder cStringBuilder = ConnectionStringHelper.GetSPCConnection(databaseName);
                        // The item name serves as the database name, the backup set description
                        // and the set name. The row's owning DsData carries the network settings
                        // for the copy.
                        BackupDatabaseAndTransfer(cStringBuilder, databaseName, databaseName, databaseName, fileName, destinationPath, row.Table.DataSet as DsData);

                        // This still runs when the database backup failed, because
                        // BackupDatabaseAndTransfer logs its errors and swallows them.
                        BackupSoftwareAttachment(row);
                    }
                    catch (Exception ex)
                    {
                        WriteToEventLog("Superior Backup Service: Fail Backup database " + databaseName + ".\r\nError : " + ex.Message, EventLogEntryType.Error);
                    }
                }
                else if (databaseName == "Account")
                {
                    BackupAccount(row);
                }
                else if (databaseName == "Audit")
                {
                    BackupAudit(row);
                }
            }
            catch (Exception ex)
            {
                // Catches failures in directory creation, and in BackupAccount or BackupAudit,
                // that escape their own handlers, such as an empty Version table.
                WriteToEventLog(string.Format("Superior Backup Service: Error backup database {0}", ex.Message), EventLogEntryType.Error);
            }
            finally
            {
                // Keyed on ItemName, which is the same value as databaseName when called from
                // QueryData. QueryData only gets here while the item's bit is clear, so ^= sets
                // it.
                switch (row.ItemName)
                {
                    case "Tax":
                        doneBackup ^= ProgramData.Tax;
                        break;
                    case "Secretary":
                        doneBackup ^= ProgramData.Secretary;
                        break;
                    case "TimeCost":
                        doneBackup ^= ProgramData.TimeCost;
                        break;
                }
            }
        }

        /// <summary>
        /// Backs up the main Account database, then each company database listed in its AllDatabase
        /// table with AutoBackup = 1. A company's .dat is zipped with its attachment folder when
        /// one exists, and the zip or the bare .dat is copied to the network.
        /// </summary>
        private void BackupAccount(DsData.BackupItemRow row)
        {
            try
            {
                // This one connection builder serves the main database and every company database
                // on that server.
                SqlConnectionStringBuilder cStringBuilder = ConnectionStringHelper.GetSISGSTConnection();

                string fileName = string.Format("Backup Account {0}.dat", curDate.DayOfWeek);
                string destinationPath = Path.Combine(row.DestinationPath, fileName);
                BackupDatabaseAndTransfer(cStringBuilder, "Account", "Account", "Account", fileName, destinationPath, row.Table.DataSet as DsData);

                DsData ds = new DsData();
                try
                {
                    using (SqlConnection conn = new SqlConnection(cStringBuilder.ConnectionString))
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = conn;
                        // The format argument is a constant, so the query always reads
                        // Account.dbo.AllDatabase.
                        cmd.CommandText = string.Format("SELECT * FROM [{0}].dbo.AllDatabase WHERE AutoBackup = 1", "Account");
                        cmd.CommandType = CommandType.Text;

                        using (SqlDataAdapter sqlDA = new SqlDataAdapter(cmd))
                        {
                            sqlDA.Fill(ds.AllDatabase);
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteToEventLog("Superior Backup Service: Fail to retrieve All database from Account.\r\nError : " + ex.Message, EventLogEntryType.Error);
                        // Returning here still runs the outer finally, so Account is marked done
                        // without the company backups.
                        return;
                }

                // A company's attachment folder is a subfolder of the row's AttachmentPath whose
                // name equals that company's DatabaseName.
                DirectoryInfo account = new DirectoryInfo(row.AttachmentPath);
                foreach (DsData.AllDatabaseRow allDBRow in ds.AllDatabase)
                {
                    try
                    {
                        // Rows lacking a company name, a database name or a file name are skipped
                        // without logging.
                        if (string.IsNullOrWhiteSpace(allDBRow.CompanyName))
                            continue;

                        if (string.IsNullOrWhiteSpace(allDBRow.DatabaseName))
                            continue;

                        if (string.IsNullOrWhiteSpace(allDBRow.DatabaseFileName))
                            continue;

                        // This reuses the outer fileName and destinationPath variables.
                        // DatabaseFileName "Books" on a Friday gives "Books Friday.dat".
                        fileName = string.Format("{0} {1}.dat", allDBRow.DatabaseFileName, curDate.DayOfWeek);
                        destinationPath = Path.Combine(row.DestinationPath, fileName);
                        // Called directly rather than through BackupDatabaseAndTransfer, so a
                        // failure throws to the catch below and skips this company's zip and
                        // transfer.
                        BackupDatabase(cStringBuilder, allDBRow.DatabaseName, allDBRow.DatabaseFileName, allDBRow.CompanyName, destinationPath);

                        string zipName = string.Empty;
                        string zipDestinationPath = string.Empty;

                        if (account.Exists)
                        {
                            // Only the first matching folder is used, because the loop breaks
                            // after zipping it.
                            foreach (DirectoryInfo company in account.GetDirectories())
                            {
                                if (company.Name == allDBRow.DatabaseName)
                                {
                                    using (ZipFile zip = new ZipFile())
                                    {
                                        zip.UseZip64WhenSaving = Zip64Option.Always;
                                        zip.StatusMessageTextWriter = Console.Out;
                                        // The archive holds the fresh .dat and, through
                                        // AddDirectory, the attachment folder stored under the
                                        // company folder's own name.
                                        zip.AddItem(destinationPath);
                                        zip.AddDirectory(company.FullName, company.Name);
                                        zipName = allDBRow.DatabaseFileName + string.Format(" {0}.zip", curDate.DayOfWeek);

                                        zipDestinationPath = Path.Combine(row.DestinationPath, zipName);
                                        zip.Save(zipDestinationPath);
                                    }

                                    // Once the .dat is inside the zip it is deleted, so only the
                                    // zip remains in the destination for this company.
                                    if (File.Exists(destinationPath))
                                        File.Delete(destinationPath);
                                    break;
                                }
                            }
                        }

                        // zipName stays empty when AttachmentPath does not exist or has no folder
                        // for this company. The bare .dat is then sent instead.
                        if (!string.IsNullOrWhiteSpace(zipName))
                        {
                            TransferToNetwork(zipName, zipDestinationPath, row.Table.DataSet as DsData);
                        }
                        else
                        {
                            TransferToNetwork(fileName, destinationPath, row.Table.DataSet as DsData);
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteToEventLog("Superior Backup Service: Error backup Account's database " + allDBRow.CompanyName + "\r\n" + ex.Message, EventLogEntryType.Error);
                    }
                }
            }
            finally
            {
                // Runs on every exit, including the early return. It sets the Account bit, because
                // QueryData only calls in while that bit is clear.
                doneBackup ^= ProgramData.Account;
            }
        }

        /// <summary>
        /// Runs a full database backup through SQL-DMO, taking the server, the login mode, the user
        /// and the password from the connection builder. Errors from connecting or backing up
        /// propagate to the caller, and only success is logged here.
        /// </summary>
        private void BackupDatabase(SqlConnectionStringBuilder cStringBuilder, string dbName, string backupSetDescription, string backupSetName, string destinationPath)
        {
            SQLDMO.SQLServer sqlServer = new SQLDMO.SQLServerClass();

            sqlServer.LoginSecure = cStringBuilder.IntegratedSecurity;
            sqlServer.Login = cStringBuilder.UserID;
            sqlServer.Password = cStringBuilder.Password;
            sqlServer.Connect(cStringBuilder.DataSource);

            SQLDMO.Backup2Class backup = new SQLDMO.Backup2Class();

            backup.Database = dbName;
            backup.Action = SQLDMO.SQLDMO_BACKUP_TYPE.SQLDMOBackup_Database;
            // Initialize = true overwrites any backup sets already in the file, so each weekday
            // file holds only its latest backup.
            backup.Initialize = true;
            backup.BackupSetDescription = backupSetDescription;
            backup.BackupSetName = backupSetName;
            backup.PercentCompleteNotification = 1;
            // SQL-DMO takes its device list as bracketed paths, so this single file is written as
            // "[path]".
            backup.Files = "[" + destinationPath + "]";

            try
            {
                backup.SQLBackup(sqlServer);
            }
            finally
            {
                // Disconnect runs even when the backup throws, which closes the server connection
                // before the exception reaches the caller.
                sqlServer.DisConnect();
            }

            WriteToEventLog("Superior Backup Service: Successful backup database [" + backupSetDescription + "] - at " + destinationPath, EventLogEntryType.Information);
        }

        /// <summary>
        /// Backs up one database and copies the file to the network only if the backup succeeded.
        /// Every exception is logged and swallowed, so a caller looping over databases goes on to
        /// the next one.
        /// </summary>
        private void BackupDatabaseAndTransfer(SqlConnectionStringBuilder cStringBuilder, string dbName, string backupSetDescription, string backupSetName, string fileName, string destinationPath, DsData ds)
        {
            try
            {
                BackupDatabase(cStringBuilder, dbName, backupSetDescription, backupSetName, destinationPath);
                TransferToNetwork(fileName, destinationPath, ds);
            }
            catch (Exception ex)
            {
                WriteToEventLog("Superior Backup Service: Fail Backup database [" + dbName + "].\r\nError : " + ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Backs up the Audit database and each company database returned by
        /// sp_get_AllDatabase_With_LatestAuditInfo, then zips the item's attachments. Each backup
        /// set's description carries the Audit version read from the Version table.
        /// </summary>
        void BackupAudit(DsData.BackupItemRow row)
        {
            try
            {
                SqlConnectionStringBuilder cStringBuilder = ConnectionStringHelper.GetSISAUDITConnection();
                
                DsData ds = new DsData();
                try
                {
                    using (SqlConnection conn = new SqlConnection(cStringBuilder.ConnectionString))
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = conn;
                        cmd.CommandText = "SELECT * FROM [Version]";
                        cmd.CommandType = CommandType.Text;

                        using (SqlDataAdapter sqlDA = new SqlDataAdapter(cmd))
                        {
                            sqlDA.Fill(ds.DatabaseVersion);
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteToEventLog("Superior Backup Service: Fail to retrieve version info from Audit.\r\nError : " + ex.Message, EventLogEntryType.Error);
                    return;
                }

                // Only the first Version row is read: Major 5 and Revision 12 give "5.12". An
                // empty table makes this index throw, which leaves through the finally and is
                // logged by BackupDatabase.
                string dbVersion = ds.DatabaseVersion[0].Major.ToString() + "." + ds.DatabaseVersion[0].Revision.ToString();

                string fileName = string.Format("Backup Audit {0}.dat", curDate.DayOfWeek);
                string destinationPath = Path.Combine(row.DestinationPath, fileName);
                // The description joins a label and the version with a pipe, e.g. "Audit|5.12".
                BackupDatabaseAndTransfer(cStringBuilder, "Audit", "Audit|" + dbVersion, "Audit", fileName, destinationPath, row.Table.DataSet as DsData);

                ds = new DsData();
                try
                {
                    using (SqlConnection conn = new SqlConnection(cStringBuilder.ConnectionString))
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = conn;
                        cmd.CommandText = "sp_get_AllDatabase_With_LatestAuditInfo";
                        cmd.CommandType = CommandType.StoredProcedure;

                        using (SqlDataAdapter sqlDA = new SqlDataAdapter(cmd))
                        {
                            sqlDA.Fill(ds.AllDatabase_With_LatestAuditInfo);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Returning here skips the company backups and the attachments, but the
                    // finally still marks Audit done.
                    WriteToEventLog("Superior Backup Service: Fail to retrieve All database from Audit.\r\nError : " + ex.Message, EventLogEntryType.Error);
                    return;
                }

                foreach (DsData.AllDatabase_With_LatestAuditInfoRow allDBRow in ds.AllDatabase_With_LatestAuditInfo)
                {
                    // A row needs both a database name and a company name. Its file is named by
                    // CompanyName plus the weekday.
                    if (!string.IsNullOrWhiteSpace(allDBRow.DatabaseName) && !string.IsNullOrWhiteSpace(allDBRow.CompanyName))
                    {
                        fileName = string.Format("{0} {1}.dat", allDBRow.CompanyName, curDate.DayOfWeek);
                        destinationPath = Path.Combine(row.DestinationPath, fileName);
                        BackupDatabaseAndTransfer(cStringBuilder, allDBRow.DatabaseName, "Audit Company|" + dbVersion, allDBRow.CompanyName, fileName, destinationPath, row.Table.DataSet as DsData);
                    }
                }

                BackupSoftwareAttachment(row);
            }
            finally
            {
                // Runs on every exit, including both early returns.
                doneBackup ^= ProgramData.Audit;
            }
        }

        /// <summary>
        /// Runs each due database item from a fresh read of the settings. An item runs only if it
        /// is activated, is scheduled for curDate's weekday, is not yet done, and either its
        /// BackupAt time has passed or the date has moved past curDate.
        /// </summary>
        void QueryData()
        {
            DsData backupDs;
            if (!GlobalFunction.GetBackupData(out backupDs))
            {
                WriteToEventLog("Unable to read backup data xml file", EventLogEntryType.Error);
                return;
            }

            foreach (DsData.BackupItemRow row in backupDs.BackupItem)
            {
                if (row.Activated && ShouldRun(row) && ShouldRun(row.ItemName))
                {
                    // Only the time of day is compared; the date part of BackupAt is dropped.
                    TimeSpan curTime = new TimeSpan(System.DateTime.Now.Hour, System.DateTime.Now.Minute, System.DateTime.Now.Second);
                    TimeSpan backupAtTime = new TimeSpan(row.BackupAt.Hour, row.BackupAt.Minute, row.BackupAt.Second);
                    // Compare returns 1 only when the current time is later. With BackupAt
                    // 22:00:00, a tick at 22:00:05 runs the backup but one at exactly 22:00:00
                    // waits. The date test lets a plan from an earlier day finish on the next pass
                    // at any time.
                    if (TimeSpan.Compare(curTime, backupAtTime) == 1
                        || DateTime.Now.Date != curDate)
                    {
                        BackupDatabase(row.ItemName, row);
                    }
                }
            }
        }

        /// <summary>
        /// DayOfWeek numbers Sunday as 0 through Saturday as 6, matching the array order. A
        /// Wednesday reads index 3, which is row.Wednesday.
        /// </summary>
        bool ShouldRun(DsData.BackupItemRow row)
        {
            bool[] dayOfWeek = new bool[] { row.Sunday, row.Monday, row.Tuesday,
                row.Wednesday, row.Thursday, row.Friday, row.Saturday };
            return dayOfWeek[(int)curDate.DayOfWeek];
        }

        /// <summary>
        /// True while the named item's bit is clear in doneBackup. Any other name returns false, so
        /// QueryData never runs it.
        /// </summary>
        bool ShouldRun(string itemName)
        {
            switch (itemName)
            {
                case "Tax":
                    return (doneBackup & ProgramData.Tax) == 0;
                case "Secretary":
                    return (doneBackup & ProgramData.Secretary) == 0;
                case "TimeCost":
                    return (doneBackup & ProgramData.TimeCost) == 0;
                case "Account":
                    return (doneBackup & ProgramData.Account) == 0;
                case "Audit":
                    return (doneBackup & ProgramData.Audit) == 0;
            }
            return false;
        }

        /// <summary>
        /// System.Timers raises Elapsed on a pool thread, so the lock makes a tick wait for any
        /// pass already under way.
        /// </summary>
        private void timer1_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (passLock)
                InitializeBackupWork();
        }

        /// <summary>
        /// Starts a new day's plan when needed, then runs one pass while that plan is incomplete. A
        /// new plan starts only when the date differs from curDate and the previous plan is
        /// complete, so unfinished work carries into the next pass instead of being dropped.
        /// </summary>
        void InitializeBackupWork()
        {
            // On startup curDate is default and both flag sets are None, so the first pass starts
            // a plan for today.
            if (DateTime.Now.Date != curDate && toDoBackup == doneBackup)
            {
                curDate = System.DateTime.Now.Date;
                toDoBackup = ProgramData.None;
                doneBackup = ProgramData.None;
                DsData ds;
                if (GlobalFunction.GetBackupData(out ds))
                {
                    foreach (DsData.BackupItemRow row in ds.BackupItem)
                    {
                        if (row.Activated && ShouldRun(row))
                        {
                            switch (row.ItemName)
                            {
                                case "Tax":
                                    toDoBackup ^= ProgramData.Tax;
                                    break;
                                case "Secretary":
                                    toDoBackup ^= ProgramData.Secretary;
                                    break;
                                case "TimeCost":
                                    toDoBackup ^= ProgramData.TimeCost;
                                    break;
                                case "Account":
                                    toDoBackup ^= ProgramData.Account;
                                    break;
                                case "Audit":
                                    toDoBackup ^= ProgramData.Audit;
                                    break;
                            }
                        }
                    }

                    // OtherFolder joins the plan only when a folder backup is configured for
                    // today's day of the month.
                    if (NeedBackupFolder(ds))
                    {
                        toDoBackup ^= ProgramData.OtherFolder;
                    }
                }
                else
                {
                    // Without Data.xml the day does not start, so the next tick reads it again.
                    WriteToEventLog("Unable to read backup data xml file", EventLogEntryType.Error);
                    curDate = DateTime.MinValue;
                }
            }

            // With nothing planned, both sets are None and no pass runs until the date changes.
            if (toDoBackup != doneBackup)
            {
                // A plan left from an earlier day ends with this catch-up pass, or an item
                // deactivated or unscheduled since then would hold back every later day.
                bool leftOver = DateTime.Now.Date != curDate;
                // With the timer off, no further ticks pile up behind passLock during a long
                // backup. Turning it back on in finally starts a fresh interval from the end of
                // the pass.
                timer1.Enabled = false;
                try
                {
                    QueryData();
                    // The folder backup runs after the database items in every pass and checks its
                    // own schedule.
                    BackupAndZipOtherFolder();
                    if (leftOver)
                        doneBackup = toDoBackup;
                }
                finally
                {
                    timer1.Enabled = true;
                }
            }
        }

        /// <summary>
        /// The folder backup needs at least one folder, a settings row with both a destination and
        /// a BackupAt time, and a BackupFolderDay row for curDate's day of the month marked Backup.
        /// This schedule uses the day of the month, not the weekday: on the 15th only a row with
        /// Day 15 counts.
        /// </summary>
        bool NeedBackupFolder(DsData ds)
        {
            if (ds.BackupFolder.Count == 0)
                return false;

            if (ds.BackupFolderSetting.Count == 0)
                return false;

            if (ds.BackupFolderSetting[0].IsDestinationFolderNull())
                return false;

            if (ds.BackupFolderSetting[0].IsBackupAtNull())
                return false;

            // If several rows share a day, the first one decides.
            var bfDay = ds.BackupFolderDay.FirstOrDefault(s => s.Day == curDate.Day);
            if (bfDay == null)
                return false;

            if (!bfDay.Backup)
                return false;

            return true;
        }

        void PublishComponents()
        {

        }

        void UnpublishComponents()
        {

        }

        public void WriteToEventLog(string message, EventLogEntryType type)
        {
            try
            {
                // Writes are serialized. Exceptions are swallowed so that a logging failure never
                // stops a backup.
                lock (this.EventLog)
                {
                    this.EventLog.WriteEntry(message, type);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Zips the row's AttachmentPath beside the database backup as "{ItemName} Attachment
        /// {weekday}.zip" and copies it to the network. A blank path is skipped without logging,
        /// and a missing folder is logged. Every other error is logged and does not reach the
        /// caller.
        /// </summary>
        void BackupSoftwareAttachment(DsData.BackupItemRow row)
        {
            string fileName = string.Format("{0} Attachment {1}.zip", row.ItemName, curDate.DayOfWeek);
            string destinationPath = Path.Combine(row.DestinationPath, fileName);

            try
            {
                if (string.IsNullOrWhiteSpace(row.AttachmentPath))
                    return;

                if (!Directory.Exists(row.AttachmentPath))
                {
                    WriteToEventLog(string.Format("Superior Backup Service: Error - Attachment Path for [{0}] not found.", row.ItemName),
                        EventLogEntryType.Error);
                    return;
                }

                // The archive of the same name from the previous week is deleted before the new
                // one is written.
                if (File.Exists(destinationPath))
                    File.Delete(destinationPath);

                using (ZipFile zip = new ZipFile())
                {
                    zip.UseZip64WhenSaving = Zip64Option.Always;
                    zip.StatusMessageTextWriter = Console.Out;
                    zip.AddDirectory(row.AttachmentPath);
                    zip.Save(destinationPath);
                    WriteToEventLog(string.Format("Superior Backup Service: Successful backup attachment  {0}  at  {1}", row.ItemName, destinationPath), 
                        EventLogEntryType.Information);

                    // The transfer runs only after Save has written the file, still inside the
                    // using block.
                    TransferToNetwork(fileName, destinationPath, row.Table.DataSet as DsData);
                }
            }
            catch (Exception ex)
            {
                WriteToEventLog(string.Format("Superior Backup Service: Fail backup attachment {0}.\r\nError : {1}", row.ItemName, ex.Message), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Zips each configured folder into the folder destination and copies the zips to the
        /// network, once per plan. The early returns before the try leave OtherFolder clear, so a
        /// later tick tries again. Once the try is entered, the finally marks it done.
        /// </summary>
        private void BackupAndZipOtherFolder()
        {
            if ((doneBackup & ProgramData.OtherFolder) != 0)
                return;

            DsData ds;
            // Reads the settings again and checks NeedBackupFolder against this fresh read.
            if (!GlobalFunction.GetBackupData(out ds))
                return;

            if (!NeedBackupFolder(ds))
                return;

            TimeSpan curTime = new TimeSpan(System.DateTime.Now.Hour, System.DateTime.Now.Minute, System.DateTime.Now.Second);
            TimeSpan backupAtTime = new TimeSpan(ds.BackupFolderSetting[0].BackupAt.Hour, ds.BackupFolderSetting[0].BackupAt.Minute,
                                                    ds.BackupFolderSetting[0].BackupAt.Second);
            // Waits while the current time is at or before BackupAt on the plan's own date;
            // Compare below 1 means -1 or 0. With BackupAt 18:00:00, a tick at exactly 18:00:00
            // still waits. A plan left from an earlier day runs at once.
            if (TimeSpan.Compare(curTime, backupAtTime) < 1
                && DateTime.Now.Date == curDate)
            {
                return;
            }

            try
            {
                string domainName, username, password;
                // Only the first network-setting row supplies credentials, and they are used for
                // every UNC source folder. Without such a row, empty credentials are passed.
                if (ds.BackupFolderNetworkSetting.Count > 0)
                {
                    domainName = ds.BackupFolderNetworkSetting[0].DomainName;
                    username = ds.BackupFolderNetworkSetting[0].UserName;
                    password = GlobalFunction.Decryption(ds.BackupFolderNetworkSetting[0].Password);
                }
                else
                {
                    domainName = string.Empty;
                    username = string.Empty;
                    password = string.Empty;
                }
                
                if (!Directory.Exists(ds.BackupFolderSetting[0].DestinationFolder))
                {
                    Directory.CreateDirectory(ds.BackupFolderSetting[0].DestinationFolder);
                }

                // Folders are grouped by their last path segment, and only the first of each group
                // is zipped. The zip name comes from that segment, so two folders with the same
                // name would write the same zip. A blank name, which has no segment, is skipped below.
                var folderGroups = ds.BackupFolder.GroupBy(s => string.IsNullOrWhiteSpace(s.FolderName) ? s.FolderName : new DirectoryInfo(s.FolderName).Name);
                foreach (var folderGroup in folderGroups)
                {
                    var backupFolder = folderGroup.First();
                    if (!string.IsNullOrWhiteSpace(backupFolder.FolderName))
                    {
                        NetworkConnection nc = null;
                        
                        try
                        {
                            // For a UNC source, a NetworkConnection with these credentials is
                            // opened before Directory.Exists checks the folder.
                            if (GlobalFunction.IsUNCPath(backupFolder.FolderName))
                            {
                                nc = new NetworkConnection(backupFolder.FolderName, new NetworkCredential(username, password, domainName));
                            }

                            if (Directory.Exists(backupFolder.FolderName))
                            {
                                string folderName = new DirectoryInfo(backupFolder.FolderName).Name;
                                if (nc != null)
                                {
                                    // For a share such as \\host\Data$, the trailing $ is dropped,
                                    // giving "Data".
                                    if (folderName.EndsWith("$"))
                                        folderName = folderName.Substring(0, folderName.Length - 1);
                                }

                                // The zip is named by the day of the month, e.g. "Data Day
                                // 15.zip". The destination keeps up to 31 rotating zips, each
                                // replaced when that day number comes round again.
                                string zipName = folderName + string.Format(" Day {0}.zip", DateTime.Now.Day);
                                string destinationPath = Path.Combine(ds.BackupFolderSetting[0].DestinationFolder, zipName);
                                try
                                {
                                    using (ZipFile zip = new ZipFile())
                                    {
                                        zip.UseZip64WhenSaving = Zip64Option.Always;
                                        zip.StatusMessageTextWriter = Console.Out;
                                        // The folder's contents go under a top-level archive
                                        // directory named after the zip itself.
                                        zip.AddDirectory(backupFolder.FolderName, zipName);
                                        zip.Save(destinationPath);
                                        WriteToEventLog("Superior Backup Service: Successful backup Folder [" + backupFolder.FolderName + "] at  " + ds.BackupFolderSetting[0].DestinationFolder, EventLogEntryType.Information);

                                        if (nc != null)
                                        {
                                            // The source connection is closed and cleared before
                                            // the transfer, so TransferToNetwork opens its own and
                                            // the finally below does not dispose it a second time.
                                            nc.Dispose();
                                            nc = null;
                                        }
                                        TransferToNetwork(zipName, destinationPath, ds);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    WriteToEventLog("Superior Backup Service: Fail to Backup Folder " + destinationPath + "\r\n" + ex.Message, EventLogEntryType.Error);
                                }
                            }
                            else
                            {
                                WriteToEventLog(string.Format("Superior Backup Service: Cannot find Backup Folder : {0}", backupFolder.FolderName), EventLogEntryType.Error);
                            }
                        }
                        finally
                        {
                            if (nc != null)
                                nc.Dispose();
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Logs the whole exception, including its stack trace, and not only its message.
                WriteToEventLog(string.Format("Superior Backup Service: Unable to Backup Folder.\r\nError : {0}", ex), 
                    EventLogEntryType.Error);
            }
            finally
            {
                // Set even when individual folders failed, so the folder backup is not repeated
                // for this plan.
                doneBackup ^= ProgramData.OtherFolder;
            }
        }

        #region Transfer
        /// <summary>
        /// Copies one finished backup file, keeping its name, to the destination in the first
        /// AdvanceNetworkSetting row. With no row or a blank destination it does nothing. Failures
        /// are logged, not thrown, so the local file stays in place either way.
        /// </summary>
        void TransferToNetwork(string fileName, string sourcePath, DsData ds)
        {
            if (ds.AdvanceNetworkSetting.Count > 0)
            {
                DsData.AdvanceNetworkSettingRow networkRow = ds.AdvanceNetworkSetting[0];
                if (networkRow.IsDestinationPathNull())
                    return;

                if (string.IsNullOrWhiteSpace(networkRow.DestinationPath))
                    return;

                string destinationPath = Path.Combine(networkRow.DestinationPath, fileName);

                try
                {
                    NetworkConnection nc = null;
                    try
                    {
                        // For a UNC destination, a NetworkConnection with the stored domain, the
                        // user and the decrypted password is opened first and disposed in the
                        // finally.
                        if (GlobalFunction.IsUNCPath(networkRow.DestinationPath))
                        {
                            nc = new NetworkConnection(networkRow.DestinationPath,
                                new NetworkCredential(networkRow.UserName, GlobalFunction.Decryption(networkRow.Password), networkRow.DomainName));

                            if (networkRow.IsUserNameNull())
                                return;

                            if (string.IsNullOrWhiteSpace(networkRow.UserName))
                                return;

                            if (networkRow.IsPasswordNull())
                                return;

                            if (string.IsNullOrWhiteSpace(networkRow.Password))
                                return;
                        }

                        // Overwriting replaces the same-named copy from the previous rotation.
                        File.Copy(sourcePath, destinationPath, true);
                        WriteToEventLog("Superior Backup Service: Successful transfer file [" + sourcePath + "] to network - " + destinationPath, EventLogEntryType.Information);
                    }
                    finally
                    {
                        if (nc != null)
                            nc.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    WriteToEventLog("Superior Backup Service: Fail to transfer file [" + sourcePath + "] to network - " + destinationPath + "\r\nError : " + ex.Message, EventLogEntryType.Error);
                }
            }
        }
        #endregion
    }
}
