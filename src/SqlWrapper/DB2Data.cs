/*
 * Runs stored procedures, plain SQL and bulk copies against DB2 through the IBM DB2 provider,
 * behind the IDbMethods interface. The constructor reads a CURRENTSCHEMA value from the connection
 * string once, and CreateCommand and BulkCopy put it in front of procedure and table names. Each
 * call opens or reuses the single Connection and builds a new command into the shared cmd field;
 * calls that return tables also build an adapter into da. GetOutValue reads parameters from
 * whichever command ran last, so it must come after the RunProc it belongs to and before the next
 * call.
 */
using System;
using System.Collections.Generic;

using System.Data;
using System.Security.Cryptography;

using IBM.Data.DB2;

namespace ELLERIX.SqlWrapper
{
    internal class DB2Data : IDbMethods, IDisposable
    {
        /// <summary>
        /// Schema prefix with a trailing dot, such as "APP.", or empty when the connection string
        /// has no CURRENTSCHEMA. It is set once and not changed afterwards.
        /// </summary>
        string DbSchema = "";
        public DB2Data(string connString, int cmdTimeOut)
        {
            ConnString = connString;
            CommandTimeOut = cmdTimeOut;

            Connection = null;
            // GetSchema reads ConnString, so it must run after ConnString is assigned above.
            DbSchema = GetSchema();
        }
        public string ConnString { get; set; }
        public IDbConnection Connection { get; set; }
        public int CommandTimeOut { get; set; }
        
        public void OpenConnection()
        {
            try
            {
                // An Open or Connecting connection is kept as is; null, Closed or Broken makes a
                // fresh one.
                if (Connection == null || Connection.State == ConnectionState.Closed || Connection.State == ConnectionState.Broken)
                {
                    Connection = new DB2Connection(ConnString);
                    Connection.Open();
                }
            }
            catch (Exception ex)
            {
                // Any failure to open is rethrown with the DB_CONNECTIVITY_FAILURE prefix.
                // DBFactory's RunProc overloads look for that text to decide whether to send an
                // alert email.
                throw new Exception("DB_CONNECTIVITY_FAILURE::" + ex.Message);
            }
        }
        public void ClosConnection()
        {
            if (Connection != null && Connection.State == ConnectionState.Open) Connection.Close();
        }
        /// <summary>
        /// Disposes the command, then the adapter, then the connection, and sets each field to
        /// null, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (cmd != null)
            {
                cmd.Dispose(); cmd = null;
            }
            if (da != null)
            {
                da.Dispose(); da = null;
            }
            if (Connection != null)
            {
                if (Connection.State == ConnectionState.Open) Connection.Close();
                Connection.Dispose(); Connection = null;
            }
        }
        /// <summary>
        /// Finds "currentschema" without regard to case, keeps the text up to the next semicolon,
        /// then takes what follows the equals sign and adds a dot. Example:
        /// "Database=X;CurrentSchema=APP;Pooling=true" gives "CurrentSchema=APP", then "APP.".
        /// </summary>
        private string GetSchema()
        {
            string dbSchema = string.Empty;
            if (ConnString.ToLower().IndexOf("currentschema") > -1)
            {
                dbSchema = ConnString.Substring(ConnString.ToLower().IndexOf("currentschema"));
                if (dbSchema.IndexOf(";") > -1) dbSchema = dbSchema.Substring(0, dbSchema.IndexOf(";"));
                if (dbSchema.Split(new char[] { '=' }).Length > 1) dbSchema = dbSchema.Split(new char[] { '=' }).GetValue(1).ToString() + ".";
            }
            return dbSchema;
        }

        DB2Command cmd = null;
        DB2DataAdapter da = null;

        /// <summary>
        /// Opens the connection if needed and replaces cmd with a stored-procedure call on DbSchema
        /// + procName. The caller's parameter objects are attached as they are, which is how
        /// GetOutValue later finds output values on cmd.
        /// </summary>
        public void CreateCommand(string procName, List<IDataParameter> prams)
        {
            OpenConnection();

            cmd = new DB2Command(DbSchema + procName, (DB2Connection)Connection);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandTimeout = CommandTimeOut;

            if (prams != null)
            {
                foreach (IDataParameter prm in prams) cmd.Parameters.Add(prm);
            }
        }
        /// <summary>
        /// Maps the provider-neutral SqlType to a DB2Type, with VarChar when no case matches. It
        /// names the parameter "v_" + paramName, and GetOutValue(string) adds the same prefix to
        /// find it again. For example, "CUST_ID" becomes "v_CUST_ID".
        /// </summary>
        public IDataParameter GetSqlParameter(string paramName, SqlType dbType, int size, ParameterDirection direction, object value)
        {
            IDataParameter parameter = null;

            DB2Type pDbType = DB2Type.VarChar;

            switch (dbType)
            {
                case SqlType.BigInt: pDbType = DB2Type.BigInt; break;
                case SqlType.Binary: pDbType = DB2Type.Binary; break;
                // DB2 has no bit type, so booleans go as SmallInt 1 or 0; only "true" or "1" (any
                // case) count as 1. A null value stays null.
                case SqlType.Bit: pDbType = DB2Type.SmallInt; if (value == null) break; if (value.ToString().ToLower() == "true" || value.ToString().ToLower() == "1") value = 1; else value = 0; break;
                case SqlType.Char: pDbType = DB2Type.Char; break;
                case SqlType.Decimal: pDbType = DB2Type.Decimal; break;
                case SqlType.Float: pDbType = DB2Type.Float; break;
                case SqlType.Image: pDbType = DB2Type.Blob; break;
                case SqlType.Int: pDbType = DB2Type.Integer; break;
                case SqlType.NChar: pDbType = DB2Type.NChar; break;
                case SqlType.NText: pDbType = DB2Type.Text; break;
                case SqlType.NVarChar:
                // Both Unicode string kinds are sent as VarGraphic.
                case SqlType.NVarCharMax: pDbType = DB2Type.VarGraphic; break;
                case SqlType.SmallInt: pDbType = DB2Type.SmallInt; break;
                case SqlType.Text: pDbType = DB2Type.Text; break;

                // Dates are sent as text in the form yyyy-MM-dd HH:mm:ss.fff. Empty text, or
                // anything Convert.ToDateTime rejects, becomes DBNull. A null value throws on
                // ToString, which is caught, so it also becomes DBNull.
                case SqlType.DateTime:
                    pDbType = DB2Type.DateTime;
                    try
                    {
                        if (!string.IsNullOrEmpty(value.ToString())) value = Convert.ToDateTime(value).ToString("yyyy-MM-dd HH:mm:ss.fff");
                        else value = DBNull.Value;
                    }
                    catch { value = DBNull.Value; }
                    break;

                // TinyInt is widened to SmallInt.
                case SqlType.TinyInt: pDbType = DB2Type.SmallInt; break;
                case SqlType.VarBinary: pDbType = DB2Type.VarBinary; break;
                case SqlType.VarChar:
                case SqlType.VarCharMax: pDbType = DB2Type.VarChar; break;

            }

            // A size of zero or less leaves the length to the provider.
            if (size > 0) parameter = new DB2Parameter("v_" + paramName, pDbType, size);
            else parameter = new DB2Parameter("v_" + paramName, pDbType);


            parameter.Direction = direction;
            // An Output parameter with a null value gets no Value assigned. Input and InputOutput
            // parameters always take the value, even when it is null.
            if (direction != ParameterDirection.Output || value != null) parameter.Value = value;

            return parameter;
        }

        public int RunProc(string procName, List<IDataParameter> prams)
        {
            CreateCommand(procName, prams);
            return cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Fills a table instead of running a scalar call, then returns the first column of the
        /// first row, or null when no row comes back.
        /// </summary>
        public void RunProc(string procName, List<IDataParameter> prams, out object objResult)
        {
            DataTable dt = new DataTable("DATA_TABLE");
            CreateCommand(procName, prams);
            da = new DB2DataAdapter(cmd);
            da.Fill(dt);
            if (dt != null && dt.Rows.Count > 0) objResult = dt.Rows[0][0];
            else objResult = null;
        }
        public void RunProc(string procName, List<IDataParameter> prams, out DataTable dtResult)
        {
            dtResult = new DataTable("DATA_TABLE");
            CreateCommand(procName, prams);
            da = new DB2DataAdapter(cmd);
            da.Fill(dtResult);
        }
        public void RunProc(string procName, List<IDataParameter> prams, out DataSet dsResult, int tablesCount)
        {
            dsResult = new DataSet();
            CreateCommand(procName, prams);
            da = new DB2DataAdapter(cmd);
            da.Fill(dsResult);
        }
        public void RunProc(string procName, List<IDataParameter> prams, out IDataReader dataReader, int tablesCount)
        {
            CreateCommand(procName, prams);
            // CloseConnection ties the connection to the reader: closing the reader closes
            // Connection, and the next OpenConnection sees Closed and creates a new one.
            dataReader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
        }

        public void BulkCopy(string tableName, DataTable dataTable)
        {
            // The bulk copy opens its own connection from ConnString instead of using Connection,
            // and writes to the schema-prefixed table.
            using (DB2BulkCopy bulkCopy = new DB2BulkCopy(ConnString))
            {
                bulkCopy.DestinationTableName = DbSchema + tableName;
                bulkCopy.WriteToServer(dataTable);
            }
        }

        /// <summary>
        /// Reads from the last command built. It returns null when no command has run yet or that
        /// command had no parameters.
        /// </summary>
        public object GetOutValue(string name)
        {
            return (cmd != null && cmd.Parameters.Count > 0) ? cmd.Parameters["v_" + name].Value : null;
        }
        public object GetOutValue(int index)
        {
            return (cmd != null && cmd.Parameters.Count > 0) ? cmd.Parameters[index].Value : null;
        }

        /// <summary>
        /// SQL text runs without the schema prefix, and the connection stays open afterwards.
        /// </summary>
        public int ExecuteSQL(string Sql)
        {            
            OpenConnection();
            cmd = new DB2Command(Sql, (DB2Connection)Connection);
            cmd.CommandType = CommandType.Text;
            cmd.CommandTimeout = CommandTimeOut;
            return cmd.ExecuteNonQuery();
        }

        public DataTable GetSqlDataTable(string Sql)
        {
            OpenConnection();

            DataTable dtResult = new DataTable();
            cmd = new DB2Command(Sql, (DB2Connection)Connection);
            cmd.CommandType = CommandType.Text;
            cmd.CommandTimeout = CommandTimeOut;

            da = new DB2DataAdapter(cmd);
            da.Fill(dtResult);
            return dtResult;
        }
        public DataSet GetSqlDataSet(string Sql)
        {
            OpenConnection();

            DataSet dsResult = new DataSet();
            cmd = new DB2Command(Sql, (DB2Connection)Connection);
            cmd.CommandType = CommandType.Text;
            cmd.CommandTimeout = CommandTimeOut;

            da = new DB2DataAdapter(cmd);
            da.Fill(dsResult);
            return dsResult;
        }


    }
}
