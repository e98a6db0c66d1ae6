/*
 * Runs Oracle stored procedures and text SQL through System.Data.OracleClient behind IDbMethods.
 * Each call opens the connection on demand through OpenConnection and keeps the command and
 * adapter it creates in the cmd and da fields, replacing those of the previous call, so
 * GetOutValue reads the parameters of the latest command and Dispose releases whatever is held
 * last. GetSqlParameter names parameters with a v_ prefix, and result sets come back through
 * output cursor parameters named cv_1, cv_2 and so on, which the procedures must declare. Only
 * GetSqlDataSet closes the connection itself; the reader overload leaves that to the reader.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;

namespace ELLERIX.SqlWrapper
{
    class OracleData : IDbMethods, IDisposable
    {
        /// <summary>
        /// Command of the latest call, read by GetOutValue and released by Dispose.
        /// </summary>
        OracleCommand cmd = null;
        /// <summary>
        /// Adapter of the latest fill, kept until Dispose or the next fill replaces it.
        /// </summary>
        OracleDataAdapter da = null;

        public OracleData(string connString, int cmdTimeOut)
        {
            this.ConnString = connString;
            this.CommandTimeOut = cmdTimeOut;
            // No connection exists until OpenConnection creates one.
            this.Connection = null;
        }
        public string ConnString { get; set; }

        public IDbConnection Connection { get; set; }

        public int CommandTimeOut { get; set; }
        public void OpenConnection()
        {
            try
            {
                // A new connection object is created only when none exists or the current one is
                // Closed; an Open connection is reused as is.
                if (this.Connection == null || this.Connection.State == ConnectionState.Closed)
                {
                    this.Connection = new OracleConnection(this.ConnString);
                    this.Connection.Open();
                }
            }
            catch (Exception ex)
            {
                // Only the message text is carried into the new exception, after the
                // DB_CONNECTIVITY_FAILURE:: prefix; the original exception is not attached.
                throw new Exception("DB_CONNECTIVITY_FAILURE::" + ex.Message);
            }
        }

        public void ClosConnection()
        {
            // Skipped unless the connection exists and is Open, so the call does nothing on a null
            // or closed connection.
            if (this.Connection != null && this.Connection.State == ConnectionState.Open)
                this.Connection.Close();
        }

        public void Dispose()
        {
            // Each field is set to null after disposal, so a second Dispose finds nothing left to
            // release.
            if (cmd != null)
            {
                cmd.Dispose();
                cmd = null;
            }
            if (da != null)
            {
                da.Dispose();
                da = null;
            }
            // The connection is closed before it is disposed and then dropped, so the next
            // OpenConnection builds a new one.
            if (this.Connection != null)
            {
                if (this.Connection.State == ConnectionState.Open)
                    this.Connection.Close();

                this.Connection.Dispose();
                this.Connection = null;
            }
        }
        public void CreateCommand(string procName, List<IDataParameter> prams)
        {
            this.OpenConnection();
            // The new command replaces any earlier one; the cast expects Connection to be the
            // OracleConnection that OpenConnection creates.
            this.cmd = new OracleCommand(procName, (OracleConnection)this.Connection);
            this.cmd.CommandType = CommandType.StoredProcedure;
            this.cmd.CommandTimeout = CommandTimeOut;
            // A null list gives a command with no parameters.
            if (prams != null)
            {
                foreach (IDataParameter param in prams)
                    cmd.Parameters.Add(param);
            }
        }

        public IDataParameter GetSqlParameter(string paramName, SqlType dbType, int size, ParameterDirection direction, object value)
        {
            IDataParameter param = null;
            // VarChar stays the type for any SqlType the switch does not list.
            OracleType oracleParamType = OracleType.VarChar;
            switch (dbType)
            {
                case SqlType.BigInt:
                    oracleParamType = OracleType.Number;
                    break;
                case SqlType.Binary:
                    oracleParamType = OracleType.Blob;
                    break;
                case SqlType.Bit:
                    oracleParamType = OracleType.Byte;
                    break;
                case SqlType.Char:
                    oracleParamType = OracleType.Char;
                    // For character and large-text types a null value, or one whose text is empty,
                    // is sent as DBNull; numeric and binary values pass unchanged, null included.
                    if (value == null || string.IsNullOrEmpty(value.ToString()))
                        value = DBNull.Value;
                    break;
                case SqlType.Decimal:
                    oracleParamType = OracleType.Number;
                    break;
                case SqlType.Float:
                    oracleParamType = OracleType.Float;
                    break;
                case SqlType.Image:
                    oracleParamType = OracleType.Blob;
                    break;
                case SqlType.Int:
                    oracleParamType = OracleType.Int32;
                    break;
                case SqlType.NChar:
                    oracleParamType = OracleType.NChar;
                    if (value == null || string.IsNullOrEmpty(value.ToString()))
                        value = DBNull.Value;
                    break;
                case SqlType.NText:
                    oracleParamType = OracleType.NClob;
                    if (value == null || string.IsNullOrEmpty(value.ToString()))
                        value = DBNull.Value;
                    break;
                case SqlType.NVarCharMax:
                    oracleParamType = OracleType.NClob;
                    if (value == null || string.IsNullOrEmpty(value.ToString()))
                        value = DBNull.Value;
                    break;
                case SqlType.NVarChar:
                    oracleParamType = OracleType.NVarChar;
                    if (value == null || string.IsNullOrEmpty(value.ToString()))
                        value = DBNull.Value;
                    break;
                case SqlType.SmallInt:
                    oracleParamType = OracleType.Int16;
                    break;
                case SqlType.Text:
                    oracleParamType = OracleType.Clob;
                    if (value == null || string.IsNullOrEmpty(value.ToString()))
                        value = DBNull.Value;
                    break;
                case SqlType.VarCharMax:
                    oracleParamType = OracleType.Clob;
                    if (value == null || string.IsNullOrEmpty(value.ToString()))
                        value = DBNull.Value;
                    break;
                case SqlType.DateTime:
                    oracleParamType = OracleType.Timestamp;
                    try
                    {
                        // A null value throws on ToString and an unparseable one throws in
                        // Convert.ToDateTime; both land in the catch and become DBNull, as an
                        // empty string does.
                        if (!string.IsNullOrEmpty(value.ToString()))
                        {
                            value = Convert.ToDateTime(value);
                        }
                        else
                            value = DBNull.Value;
                    }
                    catch
                    {
                        value = DBNull.Value;
                    }
                    break;
                case SqlType.TinyInt:
                    oracleParamType = OracleType.Int16;
                    break;
                case SqlType.VarBinary:
                    oracleParamType = OracleType.Blob;
                    break;
                case SqlType.VarChar:
                    oracleParamType = OracleType.VarChar;
                    if (value == null || string.IsNullOrEmpty(value.ToString()))
                        value = DBNull.Value;
                    break;
            }
            // The name gets the v_ prefix, so ID becomes v_ID; a size of zero or less uses the
            // constructor without a size.
            if (size > 0)
                param = new OracleParameter("v_" + paramName, oracleParamType, size);
            else
                param = new OracleParameter("v_" + paramName, oracleParamType);
            param.Direction = direction;
            // An output parameter with a null value is left with no value set; every other case
            // assigns the value, DBNull included.
            if (direction != ParameterDirection.Output || value != null)
                param.Value = value;

            return param;
        }

        public int RunProc(string procName, List<IDataParameter> prams)
        {
            this.CreateCommand(procName, prams);
            // Returns the count that ExecuteNonQuery reports.
            return this.cmd.ExecuteNonQuery();
        }
        public void RunProc(string procName, List<IDataParameter> prams, out object objResult)
        {
            DataTable dt = new DataTable("DATA_TABLE");
            this.CreateCommand(procName, prams);

            // One output cursor named cv_1 is added after the caller's parameters, and the adapter
            // fills the table from the rows it returns.
            OracleParameter outParam = new OracleParameter();
            outParam.Direction = ParameterDirection.Output;
            outParam.OracleType = OracleType.Cursor;
            outParam.ParameterName = "cv_" + 1;
            cmd.Parameters.Add(outParam);

            da = new OracleDataAdapter(cmd);
            da.Fill(dt);
            // Gives the first column of the first row, or null when the cursor returns no rows.
            if (dt != null && dt.Rows.Count > 0)
                objResult = dt.Rows[0][0];
            else
                objResult = null;

        }

        public void RunProc(string procName, List<IDataParameter> prams, out DataTable dtResult)
        {
            dtResult = new DataTable("DATA_TABLE");
            this.CreateCommand(procName, prams);

            OracleParameter outParam = new OracleParameter();
            outParam.Direction = ParameterDirection.Output;
            outParam.OracleType = OracleType.Cursor;
            outParam.ParameterName = "cv_" + 1;
            cmd.Parameters.Add(outParam);

            da = new OracleDataAdapter(cmd);
            da.Fill(dtResult);
        }

        public void RunProc(string procName, List<IDataParameter> prams, out DataSet dsResult, int tablesCount)
        {
            dsResult = new DataSet();
            this.CreateCommand(procName, prams);

            // Adds cv_1 up to cv_tablesCount, e.g. 3 gives cv_1, cv_2 and cv_3; as a do-while it
            // still adds cv_1 when tablesCount is 0 or less.
            int cnt = 1;
            do
            {
                OracleParameter outParam = new OracleParameter();
                outParam.Direction = ParameterDirection.Output;
                outParam.OracleType = OracleType.Cursor;
                outParam.ParameterName = "cv_" + cnt;
                cmd.Parameters.Add(outParam);
                cnt++;

            } while (cnt <= tablesCount);

            da = new OracleDataAdapter(cmd);
            // Fill adds a table to the DataSet for each returned cursor.
            da.Fill(dsResult);
        }

        public void RunProc(string procName, List<IDataParameter> prams, out IDataReader dataReader, int tablesCount)
        {
            this.CreateCommand(procName, prams);

            int cnt = 1;
            do
            {
                OracleParameter outParam = new OracleParameter();
                outParam.Direction = ParameterDirection.Output;
                outParam.OracleType = OracleType.Cursor;
                outParam.ParameterName = "cv_" + cnt;
                cmd.Parameters.Add(outParam);
                cnt++;
            } while (cnt <= tablesCount);

            // With CloseConnection the connection stays open until the caller closes the reader,
            // which closes it too; the next OpenConnection then sees it Closed and creates a new
            // one.
            dataReader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
        }

        public void BulkCopy(string tableName, DataTable dataTable)
        {
            // Bulk copy has no Oracle path here; every call throws.
            throw new Exception("METHOD_NOT_SUPPORT");
        }
        public object GetOutValue(string name)
        {
            // Looks up the name with the same v_ prefix GetSqlParameter adds, on the latest
            // command; null when no command has run or it had no parameters.
            if (cmd != null && cmd.Parameters.Count > 0)
                return cmd.Parameters["v_" + name].Value;
            return null;
        }

        public object GetOutValue(int index)
        {
            // The index counts the caller's parameters first, then any cv_ cursors appended after
            // them.
            if (cmd != null && cmd.Parameters.Count > 0)
                return cmd.Parameters[index].Value;
            return null;
        }

        public int ExecuteSQL(string sqlQry)
        {
            this.OpenConnection();
            // Plain SQL text is run on the open connection, which stays open afterwards.
            this.cmd = new OracleCommand(sqlQry, (OracleConnection)this.Connection);
            this.cmd.CommandType = CommandType.Text;
            this.cmd.CommandTimeout = CommandTimeOut;
            return cmd.ExecuteNonQuery();
        }

        public DataTable GetSqlDataTable(string sqlQry)
        {
            this.OpenConnection();
            DataTable dt = new DataTable();
            this.cmd = new OracleCommand(sqlQry, (OracleConnection)this.Connection);
            this.cmd.CommandType = CommandType.Text;
            this.cmd.CommandTimeout = CommandTimeOut;
            da = new OracleDataAdapter(cmd);
            da.Fill(dt);
            // The connection stays open after the fill, unlike in GetSqlDataSet.
            return dt;
        }

        public DataSet GetSqlDataSet(string sqlQry)
        {
            this.OpenConnection();
            DataSet ds = new DataSet();
            this.cmd = new OracleCommand(sqlQry, (OracleConnection)this.Connection);
            this.cmd.CommandType = CommandType.Text;
            this.cmd.CommandTimeout = CommandTimeOut;
            da = new OracleDataAdapter(cmd);
            da.Fill(ds);
            // The only method here that closes the connection once its work is done.
            this.ClosConnection();
            return ds;
        }

    }
}
