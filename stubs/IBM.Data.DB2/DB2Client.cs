// Stand-in for IBM's DB2 client (IBM.Data.DB2), which no registry here serves: the members
// DB2Data calls, handing the work on to MariaDB through MySql.Data (see Shared/MySqlBacked.cs).
// "Server=host:port;Database=..;UID=..;PWD=..;CurrentSchema=.." names a MariaDB database.
using System.Data;
using System.Data.Common;

namespace IBM.Data.DB2
{
    /// <summary>Each type carries the DbType its values are sent with.</summary>
    public enum DB2Type
    {
        BigInt = DbType.Int64, Binary = DbType.Binary, Blob = DbType.Binary, Char = DbType.AnsiStringFixedLength,
        DateTime = DbType.DateTime, Decimal = DbType.Decimal, Float = DbType.Double, Integer = DbType.Int32,
        NChar = DbType.StringFixedLength, SmallInt = DbType.Int16, Text = DbType.String, VarBinary = DbType.Binary,
        VarChar = DbType.AnsiString, VarGraphic = DbType.String
    }

    public class DB2Connection : MySqlBackedConnection
    {
        public DB2Connection(string connString) : base(ToMySql(connString)) { }

        internal static string ToMySql(string connString)
        {
            var db2 = new DbConnectionStringBuilder { ConnectionString = connString };
            return MySqlConnString((string)db2["Server"], (string)db2["Database"], (string)db2["UID"], (string)db2["PWD"]);
        }
    }

    public class DB2Parameter : MySqlBackedParameter
    {
        public DB2Parameter(string name, DB2Type type) { ParameterName = name; DbType = (DbType)type; }
        public DB2Parameter(string name, DB2Type type, int size) : this(name, type) { Size = size; }
    }

    public class DB2Command : MySqlBackedCommand
    {
        public DB2Command(string commandText, DB2Connection connection) { CommandText = commandText; Connection = connection; }
        protected override DbParameter CreateDbParameter() { return new DB2Parameter("", DB2Type.VarChar); }
    }

    public class DB2DataAdapter : DbDataAdapter
    {
        public DB2DataAdapter(DB2Command command) { SelectCommand = command; }
    }

    public class DB2BulkCopy : MySqlBackedBulkCopy
    {
        public DB2BulkCopy(string connString) : base(DB2Connection.ToMySql(connString)) { }
    }
}
