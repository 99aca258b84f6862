/*
 * xUnit collection fixture shared by LibraryTests and ServiceTests. Its constructor writes one
 * schema-carrying DataSet XML per database, in a folder per instance (SPC, SISGST, SISAUDIT),
 * gives each instance a Logins.txt granting sa, and starts SqlServer.exe under mono on that data.
 * Dispose kills that process. Static helpers make temporary folders and BackupItem rows, and
 * RunService copies the built service into a fresh folder with its own Data.xml and
 * DBConnection.xml, runs it under mono-service until its event log contains a given text, then
 * stops it.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Superior_Backup_Share;
using Xunit;

namespace Superior_Backup.Tests
{
    /// <summary>
    /// xUnit builds one StandIn before the first test of the collection and disposes it after the
    /// last.
    /// </summary>
    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandIn> { }

    /// <summary>
    /// Starts the SQL Server stand-in with the instances SPC, SISGST and SISAUDIT, and runs the
    /// built service under mono-service in a folder of its own.
    /// </summary>
    public class StandIn : IDisposable
    {
        /// <summary>
        /// Evaluated once, when the type is first used, so every test within one run shares the
        /// same weekday.
        /// </summary>
        public static readonly string Weekday = DateTime.Now.DayOfWeek.ToString();
        static readonly string TestBin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// TestBin sits four levels below the repository root
        /// (tests/bin/&lt;configuration&gt;/net48), so four ".." segments reach the root.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(TestBin, "..", "..", "..", ".."));
        /// <summary>
        /// The folder above the framework folder, for example Debug. It makes the server and the
        /// service come from the same build configuration as the tests.
        /// </summary>
        static readonly string Configuration = new DirectoryInfo(TestBin).Parent.Name;
        readonly Process server;

        public StandIn()
        {
            string data = NewFolder();
            Database(data, "SPC", "Tax", "Client", new[] { "Name" }, new object[] { "Alpha" });
            Database(data, "SPC", "Secretary", "Client", new[] { "Name" }, new object[] { "Beta" });
            Database(data, "SISGST", "Account", "AllDatabase", new[] { "CompanyName", "DatabaseName", "DatabaseFileName", "AutoBackup" },
                new object[] { "Co A", "AccA", "FileA", true }, new object[] { "Co B", "AccB", "FileB", true }, new object[] { "Co C", "AccC", "FileC", false });
            foreach (string company in new[] { "AccA", "AccB", "AccC" })
                Database(data, "SISGST", company, "Ledger", new[] { "Name" }, new object[] { company + " ledger" });
            // The Audit database gets a second table, named like the stored procedure, and is
            // written out again with both tables.
            DataSet audit = Database(data, "SISAUDIT", "Audit", "Version", new[] { "Major", "Revision" }, new object[] { 3, 12 });
            Table(audit, "sp_get_AllDatabase_With_LatestAuditInfo", new[] { "CompanyName", "DatabaseName" }, new object[] { "Audit Co", "AudA" });
            audit.WriteXml(Path.Combine(data, "SISAUDIT", "Audit.xml"), XmlWriteMode.WriteSchema);
            Database(data, "SISAUDIT", "AudA", "Working", new[] { "Name" }, new object[] { "AudA paper" });
            // Every instance gets the same sa login, which matches the passwords RunService and
            // LibraryTests use.
            foreach (string instance in Directory.GetDirectories(data))
                File.WriteAllText(Path.Combine(instance, "Logins.txt"), "sa:secret\n");

            server = Process.Start(new ProcessStartInfo("mono", Quote(Path.Combine(Root, "stubs", "SqlServer", "bin", Configuration, "net48", "SqlServer.exe")) + " " + Quote(data))
            { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until the server prints its first line, so no test connects before
            // it is listening.
            Assert.StartsWith("Listening", server.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            server.Kill();
        }

        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so each folder name is unique.
            string folder = Path.Combine(Path.GetTempPath(), "sbs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        static string Quote(string path)
        {
            return "\"" + path + "\"";
        }

        static DataSet Database(string data, string instance, string name, string table, string[] columns, params object[][] rows)
        {
            var dataSet = new DataSet(name);
            Table(dataSet, table, columns, rows);
            Directory.CreateDirectory(Path.Combine(data, instance));
            // Writing the schema keeps the column types when the server loads the file.
            dataSet.WriteXml(Path.Combine(data, instance, name + ".xml"), XmlWriteMode.WriteSchema);
            return dataSet;
        }

        static void Table(DataSet dataSet, string name, string[] columns, params object[][] rows)
        {
            DataTable table = dataSet.Tables.Add(name);
            // Column types come from the first row's values, so every call needs at least one row,
            // and later rows must match those types.
            for (int i = 0; i < columns.Length; i++)
                table.Columns.Add(columns[i], rows[0][i].GetType());
            foreach (object[] row in rows)
                table.Rows.Add(row);
        }

        /// <summary>A BackupItem due now, on every weekday unless today is left out.</summary>
        public static void Item(DsData data, string name, string destination, string attachment = "", bool activated = true, bool today = true, TimeSpan? at = null)
        {
            // One flag per weekday, indexed by DayOfWeek with Sunday as 0. All seven are true,
            // except today's when today is false.
            var days = Enumerable.Range(0, 7).Select(d => (object)(today || d != (int)DateTime.Now.DayOfWeek));
            // Column order is name, activated, due time, the seven day flags, destination and
            // attachment folder. With no time given, the item falls due at midnight today, so it
            // is already due.
            data.BackupItem.Rows.Add(new object[] { name, activated, DateTime.Today + (at ?? TimeSpan.Zero) }.Concat(days).Concat(new object[] { destination, attachment }).ToArray());
        }

        /// <summary>
        /// Starts the service with this Data.xml (none when null) until its event log holds
        /// <paramref name="until"/>, lets it tick a little longer, stops it and returns its event log.
        /// </summary>
        public static string RunService(DsData data, string until, int afterMilliseconds = 0)
        {
            string folder = NewFolder();
            foreach (string file in Directory.GetFiles(Path.Combine(Root, "Superior_Backup_Service", "bin", Configuration, "net48")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            string config = Path.Combine(folder, "Superior_Backup_Service.exe.config");
            // The quoted value 60000 in the copied config becomes 300. The service tests count on
            // its timer passes repeating within seconds.
            File.WriteAllText(config, File.ReadAllText(config).Replace("\"60000\"", "\"300\""));
            if (data != null)
                data.WriteXml(Path.Combine(folder, "Data.xml"));
            var connections = new DsDBConnection();
            foreach (string instance in new[] { "SPC", "SISGST", "SISAUDIT" })
                connections.ConnectionString.Rows.Add(instance, "sa", GlobalFunction.Encryption("secret"));
            connections.WriteXml(Path.Combine(folder, "DBConnection.xml"));

            // --no-daemon keeps the service in the foreground, so the Process handle follows it.
            // -d sets its working folder and -l gives it a lock file inside the same folder.
            var start = new ProcessStartInfo("mono-service", string.Format("--no-daemon -l:{0} -d:{1} {2}",
                Quote(Path.Combine(folder, "lock")), Quote(folder), Quote(Path.Combine(folder, "Superior_Backup_Service.exe"))))
            { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = folder };
            // Mono's local event log goes under the run folder, where EventLog reads it.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(folder, "log");
            using (Process service = Process.Start(start))
            {
                // Reading standard output asynchronously keeps the redirected pipe from filling up
                // and stalling the service.
                service.OutputDataReceived += (s, e) => { };
                service.BeginOutputReadLine();
                var watch = Stopwatch.StartNew();
                // The log is polled every 100 ms for up to 90 s. On a timeout the loop falls
                // through, and the Assert below reports the missing text.
                while (!EventLog(folder).Contains(until) && watch.Elapsed < TimeSpan.FromSeconds(90))
                    Thread.Sleep(100);
                Thread.Sleep(afterMilliseconds);
                // Plain kill sends SIGTERM, so mono-service can stop the service in order instead
                // of dying at once.
                Process.Start("kill", service.Id.ToString()).WaitForExit();
                Assert.True(service.WaitForExit(20000), "the service did not stop");
            }
            string log = EventLog(folder);
            Assert.Contains(until, log);
            return log;
        }

        static string EventLog(string folder)
        {
            string log = Path.Combine(folder, "log");
            // All *.log files are concatenated, searching subfolders. Before the service writes
            // its first entry, the folder is missing and the result is empty.
            return Directory.Exists(log) ? string.Concat(Directory.GetFiles(log, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText)) : "";
        }
    }
}
