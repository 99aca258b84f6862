/*
 * Static helpers for a backup tool: copying an embedded resource to disk, reversibly encoding
 * passwords as hex text, testing a SQL Server connection string, loading saved backup settings
 * from an XML file beside the executable, and spotting UNC paths. Encryption and Decryption are
 * inverses built on the shared Reverse and ToAsciiCodeString helpers, and they must use the same
 * key string.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;
using System.Data.OleDb;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

namespace Superior_Backup_Share {
    public static class GlobalFunction {

        public static void LoadManifestResource(string name, string destpath) {
            // The resource is looked up in the assembly that called this method, not this one.
            // FileMode.Create overwrites any existing file at destpath.
            using (var stream = Assembly.GetCallingAssembly().GetManifestResourceStream(name))
            using (var filestream = new FileStream(destpath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                var buffer = new byte[4096];
                int bytes = stream.Read(buffer, 0, buffer.Length);
                while (bytes > 0) {
                    filestream.Write(buffer, 0, bytes);
                    bytes = stream.Read(buffer, 0, buffer.Length);
                }
            }
        }

        private static string Reverse(string s) {
            StringBuilder result = new StringBuilder(s.Length);
            for (int i = s.Length - 1; i >= 0; i--) result.Append(s[i]);
            return result.ToString();
        }

        private static string ToAsciiCodeString(string s) {
            StringBuilder result = new StringBuilder(s.Length * 3);
            // Appends each code as decimal digits, so "AB" becomes "6566". The key stream is
            // therefore a string of digit characters.
            foreach (char c in s) result.Append(c % 255);
            return result.ToString();
        }

        public static string  Encryption(string password) {
            string key = "sis";
            if (key == null || key.Length <= 0)
                key = Reverse(password);

            string asciiCode = ToAsciiCodeString(key);
            StringBuilder result = new StringBuilder(password.Length * 2);

            int currentKeyIndex = 0;
            for (int i = 0; i < password.Length; i++) {
                // Each password character is XORed with the next key-stream character and written
                // as two or more uppercase hex digits.
                result.AppendFormat("{0:X2}", password[i] ^ asciiCode[currentKeyIndex]);

                // The key index wraps to zero, so the key stream repeats over passwords longer
                // than itself.
                if (++currentKeyIndex >= asciiCode.Length)
                    currentKeyIndex = 0;
            }
            return result.ToString();
        }

        public static string  Decryption(string encryptedPassword) {
            string key = "sis";
            if (key == null || key.Length <= 0) key = Reverse(encryptedPassword);

            string asciiCode = ToAsciiCodeString(key);

            StringBuilder result = new StringBuilder(encryptedPassword.Length / 2);
            int currentKeyIndex = 0;
            // Reads two hex digits per character, so text round-trips only when every encoded
            // value fit in two digits. A trailing odd digit is ignored, and non-hex text makes
            // Convert.ToInt32 throw.
            for (int i = 0; i + 1 < encryptedPassword.Length; i += 2) {
                result.Append((char)(Convert.ToInt32(encryptedPassword.Substring(i, 2), 16) ^ asciiCode[currentKeyIndex]));
                if (++currentKeyIndex >= asciiCode.Length)
                    currentKeyIndex = 0;
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns true only if the connection opens. Any exception is caught and its message
        /// returned through exMessage, which is empty on success.
        /// </summary>
        public static bool Test_Connection(string connectionStr, out string exMessage) {
            try {
                using (SqlCommand command = new SqlCommand()) {
                    command.Connection = new SqlConnection(connectionStr);
                    command.Connection.Open();
                    command.Connection.Close();
                }
                exMessage = string.Empty;
                return true;
            }
            catch (Exception ex) {
                exMessage = ex.Message;
                return false;
            }
        }

        public static string BackupDataXMLFullPath {
            get {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constant.BackupDataXMLFileName);
            }
        }

        public static bool GetBackupData(out DsData dsBackup) {
            if (!File.Exists(BackupDataXMLFullPath)) {
                dsBackup = null;
                return false;
            }
            dsBackup = new DsData();
            // This runs only when the file exists. Bad XML still throws from ReadXml.
            dsBackup.ReadXml(BackupDataXMLFullPath);
            return true;
        }

        public static bool IsUNCPath(string path) {
            // Tests for two leading directory separators, which is a double backslash on Windows.
            return path.StartsWith(new string(Path.DirectorySeparatorChar, 2));
        }
    }
}
