using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Superior_Backup_Share
{
    /// <summary>
    /// The shape of a typed DataSet's table: typed rows, Count and an indexer, and enumeration of
    /// its rows so that LINQ runs over it.
    /// </summary>
    public class TypedDataTable<TRow> : DataTable, IEnumerable<TRow> where TRow : DataRow
    {
        readonly Func<DataRowBuilder, TRow> newRow;

        /// <param name="columns">Pairs of column name and column type.</param>
        public TypedDataTable(string tableName, Func<DataRowBuilder, TRow> newRow, params object[] columns)
            : base(tableName)
        {
            this.newRow = newRow;
            for (int i = 0; i < columns.Length; i += 2)
                Columns.Add((string)columns[i], (Type)columns[i + 1]);
        }

        public int Count
        {
            get { return Rows.Count; }
        }

        public TRow this[int index]
        {
            get { return (TRow)Rows[index]; }
        }

        public IEnumerator<TRow> GetEnumerator()
        {
            return Rows.Cast<TRow>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        protected override Type GetRowType()
        {
            return typeof(TRow);
        }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
        {
            return newRow(builder);
        }
    }

    /// <summary>
    /// A typed row: a null value read through a typed property throws, as in a typed DataSet.
    /// </summary>
    public class TypedDataRow : DataRow
    {
        protected internal TypedDataRow(DataRowBuilder builder) : base(builder)
        {
        }

        protected T Get<T>(string columnName)
        {
            if (IsNull(columnName))
                throw new StrongTypingException(string.Format("The value for column '{0}' in table '{1}' is DBNull.", columnName, Table.TableName), null);
            return (T)this[columnName];
        }
    }
}
