// Stand-in for Oracle's unmanaged ODP.NET client (Oracle.DataAccess), which no registry here
// serves: the members OraDataAccess calls, handing the work on to MariaDB through MySql.Data (see
// Shared/MySqlBacked.cs). "Data Source=host:port/name;User Id=..;Password=.." names a MariaDB
// database; a RefCursor output parameter stands for the procedure's next result set.
using System.Data;
using System.Data.Common;

namespace Oracle.DataAccess.Client
{
    /// <summary>Each type carries the DbType its values are sent with; RefCursor is none.</summary>
    public enum OracleDbType
    {
        Blob = DbType.Binary, Byte = DbType.Byte, Char = DbType.AnsiStringFixedLength, Clob = DbType.AnsiString,
        Decimal = DbType.Decimal, Int16 = DbType.Int16, Int32 = DbType.Int32, Int64 = DbType.Int64,
        NChar = DbType.StringFixedLength, NClob = DbType.String, NVarchar2 = DbType.String, TimeStamp = DbType.DateTime,
        Varchar2 = DbType.AnsiString, RefCursor = -1
    }

    public enum OracleBulkCopyOptions { Default = 0, UseInternalTransaction = 1 }

    /// <summary>The session's sort and comparison settings.</summary>
    public class OracleGlobalization
    {
        public string Sort { get; set; }
        public string Comparison { get; set; }
        public static OracleGlobalization GetThreadInfo() { return new OracleGlobalization { Sort = "BINARY", Comparison = "BINARY" }; }
    }

    public class OracleConnection : MySqlBackedConnection
    {
        public OracleConnection(string connString) : base(ToMySql(connString)) { }

        internal static string ToMySql(string connString)
        {
            var oracle = new DbConnectionStringBuilder { ConnectionString = connString };
            string[] source = ((string)oracle["Data Source"]).Split('/');
            return MySqlConnString(source[0], source[1], (string)oracle["User Id"], (string)oracle["Password"]);
        }

        /// <summary>A case-insensitive sort (one ending in _CI) gives the session a case-insensitive collation.</summary>
        public void SetSessionInfo(OracleGlobalization globalization)
        {
            string collation = globalization.Sort.ToUpper().EndsWith("_CI") ? "utf8mb4_general_ci" : "utf8mb4_bin";
            new MySql.Data.MySqlClient.MySqlCommand("SET collation_connection = " + collation, Inner).ExecuteNonQuery();
        }
    }

    public class OracleParameter : MySqlBackedParameter
    {
        public OracleParameter() { }
        public OracleParameter(string name, OracleDbType type) { ParameterName = name; OracleDbType = type; }
        public OracleParameter(string name, OracleDbType type, int size) : this(name, type) { Size = size; }

        public OracleDbType OracleDbType
        {
            get { return Cursor ? OracleDbType.RefCursor : (OracleDbType)DbType; }
            set { Cursor = value == OracleDbType.RefCursor; DbType = Cursor ? DbType.Object : (DbType)value; }
        }
    }

    public class OracleCommand : MySqlBackedCommand
    {
        public OracleCommand(string commandText, OracleConnection connection) { CommandText = commandText; Connection = connection; }

        /// <summary>Procedure arguments are always bound by name here.</summary>
        public bool BindByName { get; set; }
        protected override DbParameter CreateDbParameter() { return new OracleParameter(); }
    }

    public class OracleDataAdapter : DbDataAdapter
    {
        public OracleDataAdapter(OracleCommand command) { SelectCommand = command; }
    }

    public class OracleBulkCopy : MySqlBackedBulkCopy
    {
        public OracleBulkCopy(string connString, OracleBulkCopyOptions options) : base(OracleConnection.ToMySql(connString)) { }
    }
}
