// Stand-in code shared by the IBM.Data.DB2 and Oracle.DataAccess stand-ins (see README): the
// vendor clients can't be had here, so their connections, commands, parameters and bulk copy hand
// the work on to MariaDB through MySql.Data. Compiled into each stand-in under its own namespace.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using MySql.Data.MySqlClient;

#if DB2
namespace IBM.Data.DB2
#else
namespace Oracle.DataAccess.Client
#endif
{
    public abstract class MySqlBackedConnection : DbConnection
    {
        internal readonly MySqlConnection Inner;

        /// <summary>mySqlConnString is the vendor connection string, already read into MySQL form.</summary>
        protected MySqlBackedConnection(string mySqlConnString) { Inner = new MySqlConnection(mySqlConnString); }

        /// <summary>Reads "host:port" into the MySQL Server and Port keys.</summary>
        protected static string MySqlConnString(string hostPort, string database, string user, string password)
        {
            string[] parts = hostPort.Split(':');
            var builder = new MySqlConnectionStringBuilder { Server = parts[0], Database = database, UserID = user, Password = password };
            if (parts.Length > 1) builder.Port = uint.Parse(parts[1]);
            return builder.ConnectionString;
        }

        public override string ConnectionString { get { return Inner.ConnectionString; } set { Inner.ConnectionString = value; } }
        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }
        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public override void Open() { Inner.Open(); }
        public override void Close() { Inner.Close(); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return Inner.BeginTransaction(isolationLevel); }
        protected override DbCommand CreateDbCommand() { throw new NotSupportedException(); }
        protected override void Dispose(bool disposing) { if (disposing) Inner.Dispose(); base.Dispose(disposing); }
    }

    public abstract class MySqlBackedParameter : DbParameter
    {
        /// <summary>An output cursor: it binds to no procedure argument and stands for a result set.</summary>
        internal bool Cursor;

        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() { DbType = DbType.String; }
    }

    public sealed class MySqlBackedParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> items = new List<DbParameter>();

        public override int Count { get { return items.Count; } }
        public override object SyncRoot { get { return items; } }
        public override bool IsFixedSize { get { return false; } }
        public override bool IsReadOnly { get { return false; } }
        public override bool IsSynchronized { get { return false; } }
        public override int Add(object value) { items.Add((DbParameter)value); return items.Count - 1; }
        public override void AddRange(Array values) { foreach (object value in values) Add(value); }
        public override void Clear() { items.Clear(); }
        public override bool Contains(object value) { return items.Contains((DbParameter)value); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public override int IndexOf(object value) { return items.IndexOf((DbParameter)value); }
        public override int IndexOf(string parameterName) { return items.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase)); }
        public override void Insert(int index, object value) { items.Insert(index, (DbParameter)value); }
        public override void Remove(object value) { items.Remove((DbParameter)value); }
        public override void RemoveAt(int index) { items.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { RemoveAt(IndexOf(parameterName)); }
        protected override DbParameter GetParameter(int index) { return items[index]; }
        protected override DbParameter GetParameter(string parameterName)
        {
            int index = IndexOf(parameterName);
            if (index < 0) throw new IndexOutOfRangeException("Parameter '" + parameterName + "' not found in the collection.");
            return items[index];
        }
        protected override void SetParameter(int index, DbParameter value) { items[index] = value; }
        protected override void SetParameter(string parameterName, DbParameter value) { items[IndexOf(parameterName)] = value; }
    }

    /// <summary>
    /// Runs its text or stored procedure on the connection's MySQL connection: procedure arguments
    /// are bound by name, output values are copied back after the call, and a reader is served from
    /// the buffered result sets.
    /// </summary>
    public abstract class MySqlBackedCommand : DbCommand
    {
        private readonly MySqlBackedParameterCollection parameters = new MySqlBackedParameterCollection();

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return parameters; } }
        protected override DbTransaction DbTransaction { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override void Cancel() { }
        public override void Prepare() { }

        private T Run<T>(Func<MySqlCommand, T> execute)
        {
            using (var command = new MySqlCommand(CommandText, ((MySqlBackedConnection)Connection).Inner))
            {
                command.CommandType = CommandType;
                command.CommandTimeout = CommandTimeout;
                foreach (MySqlBackedParameter parameter in parameters)
                {
                    if (parameter.Cursor) continue;
                    var inner = new MySqlParameter(parameter.ParameterName, parameter.Value) { Direction = parameter.Direction };
                    if (parameter.Value == null || parameter.Value == DBNull.Value) inner.DbType = parameter.DbType;
                    command.Parameters.Add(inner);
                }
                T result = execute(command);
                foreach (MySqlParameter inner in command.Parameters)
                    if (inner.Direction != ParameterDirection.Input) parameters[inner.ParameterName].Value = inner.Value;
                return result;
            }
        }

        public override int ExecuteNonQuery() { return Run(command => command.ExecuteNonQuery()); }
        public override object ExecuteScalar() { return Run(command => command.ExecuteScalar()); }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            DataSet results = Run(command =>
            {
                var set = new DataSet();
                new MySqlDataAdapter(command).Fill(set);
                return set;
            });
            if (results.Tables.Count == 0) results.Tables.Add();
            // The rows are already read, so the connection can close now when asked to.
            if ((behavior & CommandBehavior.CloseConnection) != 0) Connection.Close();
            return new DataTableReader(results.Tables.Cast<DataTable>().ToArray());
        }
    }

    /// <summary>Inserts a DataTable's rows, columns by position, in one transaction.</summary>
    public abstract class MySqlBackedBulkCopy : IDisposable
    {
        private readonly string connString;

        protected MySqlBackedBulkCopy(string mySqlConnString) { connString = mySqlConnString; }

        public string DestinationTableName { get; set; }

        public void WriteToServer(DataTable dataTable)
        {
            using (var connection = new MySqlConnection(connString))
            using (var adapter = new MySqlDataAdapter("SELECT * FROM " + DestinationTableName + " LIMIT 0", connection))
            using (var builder = new MySqlCommandBuilder(adapter))
            {
                var destination = new DataTable();
                adapter.Fill(destination);
                foreach (DataRow row in dataTable.Rows) destination.Rows.Add(row.ItemArray);
                connection.Open();
                using (MySqlTransaction transaction = connection.BeginTransaction())
                {
                    adapter.InsertCommand = builder.GetInsertCommand();
                    adapter.InsertCommand.Transaction = transaction;
                    adapter.Update(destination);
                    transaction.Commit();
                }
            }
        }

        public void Dispose() { }
    }
}
