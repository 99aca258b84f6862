/*
 * End-to-end tests that run the built service through StandIn.RunService against the fixture's SQL
 * Server and then inspect what it produced. Each test builds a DsData with StandIn.Item rows
 * and/or folder-zip rows, and chooses a piece of event-log text that marks its pass as finished.
 * It then checks the .dat backups, the attachment zips and the network copies, whose names end in
 * today's weekday or day of month. Every output goes to a fresh temporary folder, so no test sees
 * another test's files.
 */
using System;
using System.IO;
using System.Linq;
using Ionic.Zip;
using Superior_Backup_Share;
using Xunit;

namespace Superior_Backup.Tests
{
    [Collection("StandIn")]
    public class ServiceTests
    {
        static readonly string Weekday = StandIn.Weekday;

        /// <summary>
        /// Entry names use forward slashes, which is why the asserts look for
        /// "Documents/letter.txt".
        /// </summary>
        static string[] ZipEntries(string path)
        {
            using (ZipFile zip = ZipFile.Read(path))
                return zip.Entries.Select(e => e.FileName).ToArray();
        }

        /// <summary>
        /// Gives the folder a known entry for attachment zips. It returns the same path so that
        /// callers can use it inline.
        /// </summary>
        static string Attachments(string folder)
        {
            Directory.CreateDirectory(Path.Combine(folder, "Documents"));
            File.WriteAllText(Path.Combine(folder, "Documents", "letter.txt"), "letter");
            return folder;
        }

        [Fact]
        public void StartsLogsAMissingDataXmlAndStops()
        {
            // With null data no Data.xml is written. The service must log the failed read and
            // still stop within RunService's 20-second limit.
            StandIn.RunService(null, "Unable to read backup data xml file");
        }

        [Fact]
        public void BacksUpSpcItemsAndTheirAttachments()
        {
            string output = StandIn.NewFolder();
            var data = new DsData();
            // TimeCost has no database on the server, so its backup is logged as failed. Tax comes
            // after it with both a database and attachments. The double space in the awaited text
            // is part of the message being matched.
            StandIn.Item(data, "TimeCost", output);
            StandIn.Item(data, "Tax", output, Attachments(StandIn.NewFolder()));
            string log = StandIn.RunService(data, "Successful backup attachment  Tax");

            Assert.Contains("Fail Backup database [TimeCost]", log);
            // "Alpha" is the only row in Tax's Client table, so this checks that table data
            // reaches the .dat file.
            Assert.Contains("Alpha", File.ReadAllText(Path.Combine(output, "BackupTax " + Weekday + ".dat")));
            Assert.Contains("Documents/letter.txt", ZipEntries(Path.Combine(output, "Tax Attachment " + Weekday + ".zip")));
        }

        [Fact]
        public void BacksUpAccountAndItsAutoBackupCompanies()
        {
            string output = StandIn.NewFolder();
            string attachments = StandIn.NewFolder();
            // A subfolder named after the company database AccA holds that company's attachments.
            Directory.CreateDirectory(Path.Combine(attachments, "AccA"));
            File.WriteAllText(Path.Combine(attachments, "AccA", "voucher.txt"), "voucher");
            var data = new DsData();
            StandIn.Item(data, "Account", output, attachments);
            // With an all-empty network row, the assertion below expects no transfer to be
            // attempted.
            data.AdvanceNetworkSetting.Rows.Add("", "", "", "");
            string log = StandIn.RunService(data, "FileB " + Weekday + ".dat");

            Assert.True(File.Exists(Path.Combine(output, "Backup Account " + Weekday + ".dat")));
            // In the server's AllDatabase table, AccA and AccB are marked AutoBackup and AccC is
            // not. The asserts expect AccA to leave only a FileA zip holding its attachments, AccB
            // to leave a plain FileB .dat, and AccC to leave nothing.
            Assert.False(File.Exists(Path.Combine(output, "FileA " + Weekday + ".dat")));
            Assert.Contains("AccA/voucher.txt", ZipEntries(Path.Combine(output, "FileA " + Weekday + ".zip")));
            Assert.Contains("AccB ledger", File.ReadAllText(Path.Combine(output, "FileB " + Weekday + ".dat")));
            Assert.False(File.Exists(Path.Combine(output, "FileC " + Weekday + ".dat")));
            Assert.DoesNotContain("transfer", log);
        }

        [Fact]
        public void BacksUpAuditWithItsVersionAndCompanies()
        {
            string output = StandIn.NewFolder();
            var data = new DsData();
            StandIn.Item(data, "Audit", output, Attachments(StandIn.NewFolder()));
            StandIn.RunService(data, "Successful backup attachment  Audit");

            // The Version table holds Major 3 and Revision 12, which the backup is expected to
            // record as "Audit|3.12".
            Assert.Contains("Audit|3.12", File.ReadAllText(Path.Combine(output, "Backup Audit " + Weekday + ".dat")));
            // The company list comes from the sp_get_AllDatabase_With_LatestAuditInfo table, and
            // the file is named after its CompanyName, "Audit Co".
            Assert.Contains("AudA paper", File.ReadAllText(Path.Combine(output, "Audit Co " + Weekday + ".dat")));
            Assert.True(File.Exists(Path.Combine(output, "Audit Attachment " + Weekday + ".zip")));
        }

        [Fact]
        public void RunsOnlyDueItemsOnceADay()
        {
            string output = StandIn.NewFolder();
            string folder = Attachments(StandIn.NewFolder());
            var data = new DsData();
            // Tax is left out for today, Account is not due until 23:59:59, and Audit is
            // deactivated, so only Secretary should run. The folder day row for today carries
            // false, and no folder zip may appear.
            StandIn.Item(data, "Tax", output, today: false);
            StandIn.Item(data, "Account", output, at: new TimeSpan(23, 59, 59));
            StandIn.Item(data, "Audit", output, activated: false);
            StandIn.Item(data, "Secretary", output);
            data.BackupFolder.Rows.Add(folder);
            data.BackupFolderSetting.Rows.Add(output, DateTime.Today);
            data.BackupFolderDay.Rows.Add(DateTime.Now.Day, false);
            // The extra 2 s gives the 300 ms timer several more passes, which must not back
            // Secretary up again.
            string log = StandIn.RunService(data, "Successful backup database [Secretary]", 2000);

            // Splitting on the message and skipping the first piece leaves one piece per
            // occurrence, so Single asserts exactly one backup.
            Assert.Single(log.Split(new[] { "Successful backup database [Secretary]" }, StringSplitOptions.None).Skip(1));
            Assert.Equal(new[] { "BackupSecretary " + Weekday + ".dat" }, Directory.GetFiles(output).Select(Path.GetFileName));
        }

        [Fact]
        public void RunsTheStartUpPassAndTheTimerOneAtATime()
        {
            // Tax falls due just before the start-up pass, and zipping its attachments outlasts it.
            string output = StandIn.NewFolder();
            string attachments = StandIn.NewFolder();
            // Random data from a fixed seed barely compresses, which keeps the zip step slow and
            // the same on every run.
            var scan = new byte[60000000];
            new Random(1).NextBytes(scan);
            File.WriteAllBytes(Path.Combine(attachments, "scan.bin"), scan);
            var data = new DsData();
            StandIn.Item(data, "Tax", output, attachments, at: DateTime.Now.TimeOfDay + TimeSpan.FromSeconds(58));
            // The five seconds after the attachment finishes let further timer passes happen. Tax
            // must still be backed up only once, so an overlapping pass must not repeat it.
            string log = StandIn.RunService(data, "Successful backup attachment  Tax", 5000);

            Assert.Single(log.Split(new[] { "Successful backup database [Tax]" }, StringSplitOptions.None).Skip(1));
        }

        [Fact]
        public void ZipsFoldersOnTheirDaysAndTransfersToTheNetwork()
        {
            string root = StandIn.NewFolder();
            string destination = Path.Combine(root, "zips");
            string network = Directory.CreateDirectory(Path.Combine(root, "network")).FullName;
            // Prefixing "/" gives a "//" path, which the service treats as a share. Its zip is
            // expected to be named "Data", without the "$".
            string share = Attachments(Directory.CreateDirectory(Path.Combine(root, "share", "Data$")).FullName);
            string local = Attachments(Directory.CreateDirectory(Path.Combine(root, "one", "Papers")).FullName);
            // This second folder is also named Papers, yet only one Papers zip is expected,
            // because both folders share the same zip name.
            Attachments(Directory.CreateDirectory(Path.Combine(root, "two", "Papers")).FullName);
            var data = new DsData();
            // The empty row yields no log entry or zip. The missing folder is logged as not found.
            data.BackupFolder.Rows.Add("");
            data.BackupFolder.Rows.Add(Path.Combine(root, "missing"));
            data.BackupFolder.Rows.Add(local);
            data.BackupFolder.Rows.Add(Path.Combine(root, "two", "Papers"));
            data.BackupFolder.Rows.Add("/" + share);
            data.BackupFolderSetting.Rows.Add(destination, DateTime.Today);
            data.BackupFolderDay.Rows.Add(DateTime.Now.Day, true);
            data.BackupFolderNetworkSetting.Rows.Add("OFFICE", "backup", GlobalFunction.Encryption("secret"));
            // The network destination uses the same "//" form, and its credentials are stored
            // encoded like the folder credentials.
            data.AdvanceNetworkSetting.Rows.Add("/" + network, "OFFICE", "backup", GlobalFunction.Encryption("secret"));
            // For example, on the 7th of the month this gives " Day 7.zip".
            string day = " Day " + DateTime.Now.Day + ".zip";
            string log = StandIn.RunService(data, "Data" + day);

            Assert.Contains("Cannot find Backup Folder : " + Path.Combine(root, "missing"), log);
            Assert.Equal(new[] { "Data" + day, "Papers" + day }, Directory.GetFiles(destination).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Contains(ZipEntries(Path.Combine(destination, "Data" + day)), e => e.EndsWith("Documents/letter.txt"));
            Assert.Equal(new[] { "Data" + day, "Papers" + day }, Directory.GetFiles(network).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void LeavesFilesUncopiedWithoutNetworkCredentials()
        {
            string output = StandIn.NewFolder();
            string network = StandIn.NewFolder();
            var data = new DsData();
            StandIn.Item(data, "Secretary", output);
            // With an empty user name, the backup is still made but nothing is copied to the
            // network folder.
            data.AdvanceNetworkSetting.Rows.Add("/" + network, "OFFICE", "", GlobalFunction.Encryption("secret"));
            StandIn.RunService(data, "Successful backup database [Secretary]", 1000);

            Assert.True(File.Exists(Path.Combine(output, "BackupSecretary " + Weekday + ".dat")));
            Assert.Empty(Directory.GetFiles(network));
        }
    }
}
