/*
 * Declares the DataSet named DsDBConnection with a single ConnectionString table of three string
 * columns. Its typed row getters go through TypedDataRow.Get, so they throw StrongTypingException
 * on a DBNull cell rather than returning null.
 */
using System.Data;

namespace Superior_Backup_Share
{
    /// <summary>
    /// The logins of DBConnection.xml: one ConnectionString row an instance, its password encoded
    /// with GlobalFunction.Encryption.
    /// </summary>
    public class DsDBConnection : DataSet
    {
        public DsDBConnection() : base("DsDBConnection")
        {
            Tables.Add(ConnectionString);
        }

        public TypedDataTable<ConnectionStringRow> ConnectionString { get; } = new TypedDataTable<ConnectionStringRow>("ConnectionString", b => new ConnectionStringRow(b),
            "SPCInstanceName", typeof(string), "SPCLoginName", typeof(string), "SPCPassword", typeof(string));

        public class ConnectionStringRow : TypedDataRow
        {
            /// <summary>
            /// Internal, so rows are made only by the table's factory lambda, which TypedDataTable
            /// calls from NewRowFromBuilder.
            /// </summary>
            internal ConnectionStringRow(DataRowBuilder builder) : base(builder) { }
            public string SPCInstanceName { get { return Get<string>("SPCInstanceName"); } }
            public string SPCLoginName { get { return Get<string>("SPCLoginName"); } }
            public string SPCPassword { get { return Get<string>("SPCPassword"); } }
        }
    }
}
