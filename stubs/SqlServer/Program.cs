// Stand-in for SQL Server, which this machine lacks: each subfolder of the data folder given on the
// command line is a named instance (SPC, SISGST, SISAUDIT) on its own loopback TCP port, found
// through SQL Server's instance look-up on UDP 1434. Its logins are the lines "name:password" of
// Logins.txt, and each database is a DataSet XML file with its schema, "{Database}.xml". It speaks
// enough TDS for SqlClient to log in and run what the service sends: SELECT * FROM a table with an
// optional WHERE Column = value, a stored procedure (the database's table of the same name), and
// BACKUP DATABASE ... TO DISK, which writes the database's tables and the backup set to the file.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    class SqlError : Exception
    {
        public readonly int Number;
        public readonly byte Class;

        public SqlError(int number, byte errorClass, string message) : base(message)
        {
            Number = number;
            Class = errorClass;
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            var ports = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string folder in Directory.GetDirectories(args[0]))
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                ports[Path.GetFileName(folder)] = ((IPEndPoint)listener.LocalEndpoint).Port;
                new Thread(() =>
                {
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        new Thread(() => new Session(folder, client).Run()) { IsBackground = true }.Start();
                    }
                }) { IsBackground = true }.Start();
            }

            // The look-up listens on loopback only, so only clients on this machine find the
            // instances, while SQL Server Browser listens on the network.
            var browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            Console.WriteLine("Listening: " + string.Join(", ", ports.Select(p => p.Key + " on port " + p.Value)));
            while (true)
            {
                // CLNT_UCAST_INST (4) names an instance; SVR_RESP (5) answers with its TCP port.
                var from = new IPEndPoint(IPAddress.Loopback, 0);
                byte[] request = browser.Receive(ref from);
                int port;
                string instance = request.Length > 1 ? Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0') : "";
                // Only unicast requests for one instance by name are answered; SQL Server Browser
                // also answers broadcast and other request types, which get no reply here.
                if (request[0] != 4 || !ports.TryGetValue(instance, out port))
                    continue;
                byte[] text = Encoding.ASCII.GetBytes(string.Format("ServerName;{0};InstanceName;{1};IsClustered;No;Version;15.0.2000.5;tcp;{2};;", Environment.MachineName, instance, port));
                var response = new byte[text.Length + 3];
                response[0] = 5;
                response[1] = (byte)text.Length;
                response[2] = (byte)(text.Length >> 8);
                text.CopyTo(response, 3);
                browser.Send(response, response.Length, from);
            }
        }
    }

    class Session
    {
        static readonly object FileLock = new object();
        readonly string folder;
        readonly TcpClient client;
        string database;
        BinaryWriter reply;
        byte packetId;

        public Session(string folder, TcpClient client)
        {
            this.folder = folder;
            this.client = client;
        }

        public void Run()
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = Read(stream, out type)) != null)
                    {
                        var buffer = new MemoryStream();
                        reply = new BinaryWriter(buffer, Encoding.Unicode);
                        if (type == 0x12)
                            PreLogin();
                        else if (type == 0x10)
                            Login(message);
                        else if (type == 0x01)
                            Run(() => Execute(Unicode(message, SkipHeaders(message), message.Length), new Dictionary<string, string>(), 0xFD), 0xFD);
                        else if (type == 0x03)
                            Run(() => Rpc(message), 0xFE);
                        else
                            continue;
                        Send(stream, buffer.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        static byte[] Read(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header, 8))
                    return null;
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, body, body.Length))
                    return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    return false;
            return true;
        }

        void Send(Stream stream, byte[] data)
        {
            const int size = 4096 - 8;
            for (int offset = 0; offset < data.Length || offset == 0; offset += size)
            {
                int length = Math.Min(size, data.Length - offset);
                bool last = offset + size >= data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0x34, ++packetId, 0 }, 0, 8);
                stream.Write(data, offset, length);
            }
        }

        /// <summary>
        /// Encryption is always answered as unsupported, so a client that requires an encrypted
        /// connection cannot log in here, while SQL Server can negotiate TLS.
        /// </summary>
        void PreLogin()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT (instance found), MARS (off).
            reply.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
                15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
        }

        void Login(byte[] login)
        {
            Func<int, int> word = position => BitConverter.ToUInt16(login, position);
            string user = Unicode(login, word(40), word(40) + word(42) * 2);
            var password = new byte[word(46) * 2];
            for (int i = 0; i < password.Length; i++)
            {
                int b = login[word(44) + i] ^ 0xA5;
                password[i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }
            string requested = Unicode(login, word(68), word(68) + word(70) * 2);

            bool known;
            lock (FileLock)
            {
                string logins = Path.Combine(folder, "Logins.txt");
                known = File.Exists(logins) && File.ReadAllLines(logins).Contains(user + ":" + Encoding.Unicode.GetString(password));
            }
            if (!known)
            {
                Error(new SqlError(18456, 14, string.Format("Login failed for user '{0}'.", user)), 0xFD);
                return;
            }
            // With no database named in the login, the session keeps no current database and a
            // later unqualified query fails with error 911, whereas SQL Server would switch to the
            // login's default database.
            if (requested.Length > 0)
            {
                try
                {
                    Load(requested);
                }
                catch (SqlError)
                {
                    Error(new SqlError(4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", requested)), 0xFD);
                    return;
                }
                database = requested;
                Token(0xE3, w => { w.Write((byte)1); BVarChar(w, requested); BVarChar(w, ""); });
            }
            Token(0xE3, w => w.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }));
            Token(0xAD, w => { w.Write(new byte[] { 1, 0x74, 0, 0, 4 }); BVarChar(w, "SQL Server stand-in"); w.Write(new byte[] { 15, 0, 0x07, 0xD0 }); });
            Done(0xFD, 0, 0);
        }

        void Run(Action action, byte doneToken)
        {
            try
            {
                action();
            }
            catch (SqlError error)
            {
                Error(error, doneToken);
            }
            catch (Exception ex)
            {
                Error(new SqlError(50000, 16, ex.Message), doneToken);
            }
        }

        void Rpc(byte[] message)
        {
            int position = SkipHeaders(message);
            int nameLength = BitConverter.ToUInt16(message, position);
            string name;
            if (nameLength == 0xFFFF)
            {
                if (BitConverter.ToUInt16(message, position + 2) != 10)
                    throw new SqlError(2812, 16, "Could not find stored procedure.");
                name = "sp_executesql";
                position += 4;
            }
            else
            {
                name = Unicode(message, position + 2, position + 2 + nameLength * 2);
                position += 2 + nameLength * 2;
            }
            position += 2;

            var parameters = new List<KeyValuePair<string, string>>();
            while (position < message.Length)
            {
                string parameter = Unicode(message, position + 1, position + 1 + message[position] * 2);
                position += 2 + message[position] * 2;
                parameters.Add(new KeyValuePair<string, string>(parameter, ReadValue(message, ref position)));
            }

            if (name == "sp_executesql")
            {
                Execute(parameters[0].Value, parameters.Skip(2).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase), 0xFF);
            }
            else
            {
                // A procedure call returns every row of the database table named like the
                // procedure and ignores its parameters, where SQL Server would run the procedure's
                // code.
                string procedure = name.Split('.').Last().Trim('[', ']');
                DataTable table = Load(database).Tables[procedure];
                if (table == null)
                    throw new SqlError(2812, 16, string.Format("Could not find stored procedure '{0}'.", name));
                Rows(table, table.Rows.Cast<DataRow>(), 0xFF);
            }
            reply.Write((byte)0x79);
            reply.Write(0);
            Done(0xFE, 0, 0);
        }

        static string ReadValue(byte[] message, ref int position)
        {
            // The service and the SQLDMO stand-in send only nvarchar parameters.
            byte type = message[position];
            // Parameters of any other type are refused here, though SQL Server accepts every type.
            if (type != 0xE7 && type != 0xEF)
                throw new SqlError(8016, 16, string.Format("Parameter data type 0x{0:X2} is not supported.", type));
            bool plp = BitConverter.ToUInt16(message, position + 1) == 0xFFFF;
            position += 8;
            var bytes = new MemoryStream();
            if (plp)
            {
                ulong total = BitConverter.ToUInt64(message, position);
                position += 8;
                if (total == ulong.MaxValue)
                    return null;
                for (int chunk; (chunk = BitConverter.ToInt32(message, position)) != 0; position += 4 + chunk)
                    bytes.Write(message, position + 4, chunk);
                position += 4;
            }
            else
            {
                int length = BitConverter.ToUInt16(message, position);
                position += 2;
                if (length == 0xFFFF)
                    return null;
                bytes.Write(message, position, length);
                position += length;
            }
            return Encoding.Unicode.GetString(bytes.ToArray());
        }

        const string Name = @"\[?(\w+)\]?";
        const string Value = @"(@\w+|N?'(?:[^']|'')*'|[-\w.]+)";
        /// <summary>
        /// Only SELECT * from one table with at most one equality test is recognised; a three-part
        /// name picks the database, but its schema part is matched and ignored.
        /// </summary>
        static readonly Regex Select = new Regex(@"^SELECT\s+\*\s+FROM\s+(?:" + Name + @"\.(?:\[?\w*\]?)\.)?" + Name + @"(?:\s+WHERE\s+" + Name + @"\s*=\s*" + Value + @")?\s*;?$", RegexOptions.IgnoreCase);
        static readonly Regex Backup = new Regex(@"^BACKUP\s+DATABASE\s+(@\w+|" + Name + @")\s+TO\s+DISK\s*=\s*" + Value + @"(?:\s+WITH\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex Option = new Regex(@"^\s*(\w+)(?:\s*=\s*" + Value + @")?\s*$");

        void Execute(string sql, Dictionary<string, string> parameters, byte doneToken)
        {
            sql = sql.Trim();
            Match match;
            if ((match = Select.Match(sql)).Success)
            {
                string tableName = match.Groups[2].Value;
                DataTable table = Load(match.Groups[1].Success ? match.Groups[1].Value : database).Tables[tableName];
                if (table == null)
                    throw new SqlError(208, 16, string.Format("Invalid object name '{0}'.", tableName));
                IEnumerable<DataRow> rows = table.Rows.Cast<DataRow>();
                if (match.Groups[3].Success)
                {
                    DataColumn column = table.Columns[match.Groups[3].Value];
                    if (column == null)
                        throw new SqlError(207, 16, string.Format("Invalid column name '{0}'.", match.Groups[3].Value));
                    string value = Resolve(match.Groups[4].Value, parameters);
                    // Values are compared as case-insensitive text, with bools as 1 and 0, not as
                    // typed values: an int column holding 7 fails to match '07', which SQL Server
                    // would convert to 7 and match.
                    rows = rows.Where(r => !r.IsNull(column) && string.Equals(Text(r[column]), value, StringComparison.OrdinalIgnoreCase));
                }
                Rows(table, rows, doneToken);
            }
            else if ((match = Backup.Match(sql)).Success)
            {
                string databaseName = match.Groups[2].Success ? match.Groups[2].Value : Resolve(match.Groups[1].Value, parameters);
                string file = Resolve(match.Groups[3].Value, parameters);
                var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string option in match.Groups[4].Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Match optionMatch = Option.Match(option);
                    options[optionMatch.Groups[1].Value] = optionMatch.Groups[2].Success ? Resolve(optionMatch.Groups[2].Value, parameters) : "";
                }

                // The backup is the database's tables as DataSet XML with an added BackupSet
                // table, not SQL Server's backup format; options other than INIT, NAME and
                // DESCRIPTION are parsed but have no effect.
                DataSet backup = Load(databaseName).Copy();
                DataTable backupSet = backup.Tables.Add("BackupSet");
                backupSet.Columns.Add("DatabaseName");
                backupSet.Columns.Add("Name");
                backupSet.Columns.Add("Description");
                backupSet.Columns.Add("BackupFinishDate", typeof(DateTime));
                backupSet.Rows.Add(databaseName, options.ContainsKey("NAME") ? options["NAME"] : null, options.ContainsKey("DESCRIPTION") ? options["DESCRIPTION"] : null, DateTime.Now);
                try
                {
                    // INIT recreates the file and every other call appends a further XML document,
                    // so after two backups without INIT the file holds two root elements and no
                    // longer parses as one XML document.
                    lock (FileLock)
                        using (var stream = new FileStream(file, options.ContainsKey("INIT") ? FileMode.Create : FileMode.Append))
                            backup.WriteXml(stream, XmlWriteMode.WriteSchema);
                }
                catch (Exception ex)
                {
                    throw new SqlError(3201, 16, string.Format("Cannot open backup device '{0}'. {1}", file, ex.Message));
                }
                Done(doneToken, 0, 0);
            }
            else
            {
                // Every other statement is refused as a syntax error naming its first word, though
                // SQL Server would run any valid statement.
                throw new SqlError(102, 15, string.Format("Incorrect syntax near '{0}'.", sql.Split(' ')[0]));
            }
        }

        static string Resolve(string token, Dictionary<string, string> parameters)
        {
            if (token.StartsWith("@"))
            {
                if (!parameters.ContainsKey(token))
                    throw new SqlError(137, 15, string.Format("Must declare the scalar variable \"{0}\".", token));
                return parameters[token];
            }
            if (token.EndsWith("'"))
                return token.Substring(token.IndexOf('\'') + 1, token.Length - token.IndexOf('\'') - 2).Replace("''", "'");
            return token.Trim('[', ']');
        }

        static string Text(object value)
        {
            return value is bool ? ((bool)value ? "1" : "0") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        DataSet Load(string databaseName)
        {
            string path = Path.Combine(folder, databaseName + ".xml");
            lock (FileLock)
            {
                if (string.IsNullOrEmpty(databaseName) || !File.Exists(path))
                    throw new SqlError(911, 16, string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", databaseName));
                var dataSet = new DataSet(databaseName);
                dataSet.ReadXml(path, XmlReadMode.ReadSchema);
                return dataSet;
            }
        }

        void Rows(DataTable table, IEnumerable<DataRow> rows, byte doneToken)
        {
            DataColumn[] columns = table.Columns.Cast<DataColumn>().ToArray();
            reply.Write((byte)0x81);
            reply.Write((ushort)columns.Length);
            foreach (DataColumn column in columns)
            {
                reply.Write(0);
                reply.Write((ushort)1);
                if (column.DataType == typeof(int))
                    reply.Write(new byte[] { 0x26, 4 });
                else if (column.DataType == typeof(bool))
                    reply.Write(new byte[] { 0x68, 1 });
                else if (column.DataType == typeof(DateTime))
                    reply.Write(new byte[] { 0x6F, 8 });
                else
                    reply.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                BVarChar(reply, column.ColumnName);
            }

            long count = 0;
            foreach (DataRow row in rows)
            {
                count++;
                reply.Write((byte)0xD1);
                foreach (DataColumn column in columns)
                {
                    object value = row[column];
                    if (column.DataType == typeof(int))
                    {
                        reply.Write((byte)(value is int ? 4 : 0));
                        if (value is int)
                            reply.Write((int)value);
                    }
                    else if (column.DataType == typeof(bool))
                    {
                        reply.Write((byte)(value is bool ? 1 : 0));
                        if (value is bool)
                            reply.Write((bool)value);
                    }
                    else if (column.DataType == typeof(DateTime))
                    {
                        reply.Write((byte)(value is DateTime ? 8 : 0));
                        if (value is DateTime)
                        {
                            var date = (DateTime)value;
                            reply.Write((date.Date - new DateTime(1900, 1, 1)).Days);
                            reply.Write((uint)(date.TimeOfDay.TotalMilliseconds * 0.3));
                        }
                    }
                    else if (value == DBNull.Value)
                    {
                        reply.Write((ushort)0xFFFF);
                    }
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Text(value));
                        reply.Write((ushort)text.Length);
                        reply.Write(text);
                    }
                }
            }
            Done(doneToken, 0x10, count);
        }

        void Error(SqlError error, byte doneToken)
        {
            Token(0xAA, w =>
            {
                w.Write(error.Number);
                w.Write((byte)1);
                w.Write(error.Class);
                w.Write((ushort)error.Message.Length);
                w.Write(Encoding.Unicode.GetBytes(error.Message));
                BVarChar(w, Path.GetFileName(folder));
                BVarChar(w, "");
                // The line number reported is always 1, wherever the statement failed.
                w.Write(1);
            });
            Done(doneToken, 2, 0);
        }

        void Done(byte token, ushort status, long count)
        {
            reply.Write(token);
            reply.Write(status);
            reply.Write((ushort)0xC1);
            reply.Write(count);
        }

        void Token(byte token, Action<BinaryWriter> body)
        {
            var buffer = new MemoryStream();
            body(new BinaryWriter(buffer));
            reply.Write(token);
            reply.Write((ushort)buffer.Length);
            reply.Write(buffer.ToArray());
        }

        static void BVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        static int SkipHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        static string Unicode(byte[] data, int start, int end)
        {
            return Encoding.Unicode.GetString(data, start, end - start);
        }
    }
}
