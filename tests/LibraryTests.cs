/*
 * Tests ConnectionStringHelper and GlobalFunction directly inside the test process, against the
 * SQL Server that the StandIn fixture starts. The connection builders read DBConnection.xml from
 * the test binaries' folder and fall back to built-in values when that file is absent. The other
 * tests cover password encoding, Test_Connection's accepted and refused logins, reading Data.xml,
 * UNC path detection and copying an embedded resource. Because the class is in the "StandIn"
 * collection, xUnit never runs these tests alongside ServiceTests.
 */
using System;
using System.IO;
using Superior_Backup_Share;
using Xunit;

namespace Superior_Backup.Tests
{
    [Collection("StandIn")]
    public class LibraryTests
    {
        static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void ConnectionsUseDBConnectionXmlElseTheDefault()
        {
            // Deleting the file first makes the fallback path run even if an earlier run left a
            // file behind. File.Delete does nothing when the file is missing.
            string file = Path.Combine(BaseDirectory, "DBConnection.xml");
            File.Delete(file);
            var spc = ConnectionStringHelper.GetSPCConnection("Tax");
            Assert.Equal(@"(local)\SPC", spc.DataSource);
            Assert.Equal("Tax", spc.InitialCatalog);
            Assert.Equal("sa", spc.UserID);
            Assert.Equal("<spc-password>", spc.Password);

            // Each row holds a server, a user and an encoded password. The asserts below expect
            // the three rows to feed the SPC, SISGST and SISAUDIT connections, with the passwords
            // decoded again.
            var connections = new DsDBConnection();
            connections.ConnectionString.Rows.Add(@"(local)\SPC", "spcuser", GlobalFunction.Encryption("p1"));
            connections.ConnectionString.Rows.Add("SISGST", "gstuser", GlobalFunction.Encryption("p2"));
            connections.ConnectionString.Rows.Add("SISAUDIT", "audituser", GlobalFunction.Encryption("p3"));
            connections.WriteXml(file);
            try
            {
                // For SPC the catalog comes from the argument. SISGST and SISAUDIT get the fixed
                // catalogs Account and Audit, and their bare server names come back with a
                // "(local)\" prefix.
                spc = ConnectionStringHelper.GetSPCConnection("Secretary");
                var gst = ConnectionStringHelper.GetSISGSTConnection();
                var audit = ConnectionStringHelper.GetSISAUDITConnection();
                Assert.Equal(new[] { "spcuser", "p1", "Secretary" }, new[] { spc.UserID, spc.Password, spc.InitialCatalog });
                Assert.Equal(new[] { "gstuser", "p2", "Account", @"(local)\SISGST" }, new[] { gst.UserID, gst.Password, gst.InitialCatalog, gst.DataSource });
                Assert.Equal(new[] { "audituser", "p3", "Audit", @"(local)\SISAUDIT" }, new[] { audit.UserID, audit.Password, audit.InitialCatalog, audit.DataSource });
            }
            finally
            {
                // Removing the file restores the fallback for every test that runs later.
                File.Delete(file);
            }
        }

        [Fact]
        public void PasswordEncodingRoundTrips()
        {
            // The encoded form is checked against a fixed value, so a change to the scheme would
            // break passwords already stored in the XML files.
            Assert.Equal("425456435541", GlobalFunction.Encryption("secret"));
            Assert.Equal("secret", GlobalFunction.Decryption("425456435541"));
            Assert.Equal("a longer pass word!", GlobalFunction.Decryption(GlobalFunction.Encryption("a longer pass word!")));
        }

        [Fact]
        public void TestConnectionTellsAcceptedFromRefusedLogins()
        {
            string message;
            // Pooling=False makes every call perform a fresh login. The sa:secret pair matches the
            // Logins.txt that StandIn writes for each instance, and on success the message comes
            // back empty.
            Assert.True(GlobalFunction.Test_Connection(@"Pooling=False;Data Source=(local)\SPC;Initial Catalog=Tax;User ID=sa;Password=secret", out message));
            Assert.Equal(string.Empty, message);
            // With a wrong password the method returns false and passes on the server's
            // login-failure text.
            Assert.False(GlobalFunction.Test_Connection(@"Pooling=False;Data Source=(local)\SPC;Initial Catalog=Tax;User ID=sa;Password=wrong", out message));
            Assert.Contains("Login failed for user 'sa'", message);
        }

        [Fact]
        public void BackupDataPathsAndResources()
        {
            DsData data;
            Assert.Equal(Path.Combine(BaseDirectory, "Data.xml"), GlobalFunction.BackupDataXMLFullPath);
            File.Delete(GlobalFunction.BackupDataXMLFullPath);
            // A missing Data.xml yields false and a null data set rather than an exception.
            Assert.False(GlobalFunction.GetBackupData(out data));
            Assert.Null(data);

            var written = new DsData();
            // The row is activated and due today on every weekday.
            StandIn.Item(written, "Tax", "/backup");
            written.WriteXml(GlobalFunction.BackupDataXMLFullPath);
            try
            {
                Assert.True(GlobalFunction.GetBackupData(out data));
                Assert.Equal("Tax", data.BackupItem[0].ItemName);
                Assert.True(data.BackupItem[0].Activated);
            }
            finally
            {
                File.Delete(GlobalFunction.BackupDataXMLFullPath);
            }

            // Only a double leading slash counts as UNC. ServiceTests relies on this by prefixing
            // "/" to absolute Unix paths so that they are treated as network paths.
            Assert.True(GlobalFunction.IsUNCPath("//host/share"));
            Assert.False(GlobalFunction.IsUNCPath("/host/share"));

            string copy = Path.Combine(StandIn.NewFolder(), "copy.txt");
            // Resource.txt is read from the assembly's embedded resources. Trim tolerates a
            // trailing line break in the copy.
            GlobalFunction.LoadManifestResource("Resource.txt", copy);
            Assert.Equal("resource", File.ReadAllText(copy).Trim());
        }
    }
}
