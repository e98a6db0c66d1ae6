/*
 * Runs stored procedures, plain SQL and bulk copies against SQL Server through
 * System.Data.SqlClient, behind the same IDbMethods interface as DB2Data. Each call opens or
 * reuses the single Connection and builds a new command into the shared cmd field; calls that
 * return tables also build an adapter into da. GetOutValue reads parameters from that last
 * command, so it must follow the RunProc it belongs to. The SQL-text methods close the connection
 * when they finish, but the procedure calls leave it open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Net.Mail;

namespace ELLERIX.SqlWrapper
{
    internal class MsSqlData : IDbMethods, IDisposable
    {
        public MsSqlData(string connString, int cmdTimeOut)
        {
            ConnString = connString;
            CommandTimeOut = cmdTimeOut;

            Connection = null;
        }
        public string ConnString { get; set; }
        public IDbConnection Connection { get; set; }
        public int CommandTimeOut { get; set; }
       
        /// <summary>
        /// Reuses the connection unless it is null or Closed.
        /// </summary>
        public void OpenConnection()
        {
            // Start time in ticks, used to report how long a failed open took.
            long st = DateTime.Now.Ticks;
            try
            {
                if (Connection == null || Connection.State == ConnectionState.Closed)
                {
                    Connection = new SqlConnection(ConnString);
                    Connection.Open();
                }
            }
            catch (SqlException sqlex)
            {
                // Adds the error code, the message and the elapsed milliseconds. A tick is 100 ns,
                // so dividing by 10000 gives ms: 25,000,000 ticks gives 2500.
                throw new Exception("DB_CONNECTIVITY_FAILURE::" + sqlex.ErrorCode + "::" + sqlex.Message + "::" + ((DateTime.Now.Ticks - st) / 10000));
            }
            catch (Exception ex)
            {
                throw new Exception("DB_CONNECTIVITY_FAILURE::" + ex.Message);
            }
        }
        public void ClosConnection()
        {
            if (Connection != null && Connection.State == ConnectionState.Open) Connection.Close();
        }
        /// <summary>
        /// Disposes the adapter, then the command, then the connection, and sets each field to null
        /// so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (da != null)
            {
                da.Dispose();da = null;
            }
            if (cmd != null)
            {
                cmd.Dispose(); cmd = null;
            }
            if (Connection != null)
            {
                if (Connection.State == ConnectionState.Open) Connection.Close();
                Connection.Dispose(); Connection = null;
            }
        }

        SqlCommand cmd = null;
        SqlDataAdapter da = null;

        /// <summary>
        /// Procedure names are used as given, with no schema prefix. The caller's parameter objects
        /// are attached directly, which is how GetOutValue later finds their values on cmd.
        /// </summary>
        public void CreateCommand(string procName, List<IDataParameter> prams)
        {
            OpenConnection();

            cmd = new SqlCommand(procName, (SqlConnection)Connection);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandTimeout = CommandTimeOut;

            if (prams != null)
            {
                foreach (IDataParameter prm in prams) cmd.Parameters.Add(prm);
            }
        }
        /// <summary>
        /// Maps SqlType to SqlDbType the same way DB2Data maps it to DB2Type, defaulting to
        /// VarChar. The name gets "@" in front, which GetOutValue(string) adds again when looking
        /// it up.
        /// </summary>
        public IDataParameter GetSqlParameter(string paramName, SqlType dbType, int size, ParameterDirection direction, object value)
        {
            IDataParameter parameter = null;

            SqlDbType pDbType = SqlDbType.VarChar;

            switch (dbType)
            {
                case SqlType.BigInt: pDbType = SqlDbType.BigInt; break;
                case SqlType.Binary: pDbType = SqlDbType.Binary; break;
                case SqlType.Bit: pDbType = SqlDbType.Bit; break;
                case SqlType.Char: pDbType = SqlDbType.Char; break;
                case SqlType.Decimal: pDbType = SqlDbType.Decimal; break;
                case SqlType.Float: pDbType = SqlDbType.Float; break;
                case SqlType.Image: pDbType = SqlDbType.Image; break;
                case SqlType.Int: pDbType = SqlDbType.Int; break;
                case SqlType.NChar: pDbType = SqlDbType.NChar; break;
                case SqlType.NText: pDbType = SqlDbType.NText; break;
                case SqlType.NVarChar:
                case SqlType.NVarCharMax: pDbType = SqlDbType.NVarChar; break;
                case SqlType.SmallInt: pDbType = SqlDbType.SmallInt; break;
                case SqlType.Text: pDbType = SqlDbType.Text; break;
                // Dates are kept as DateTime values. Empty text, unparseable values and null
                // (which throws on ToString and is caught) all become DBNull.
                case SqlType.DateTime:
                    pDbType = SqlDbType.DateTime;
                    try
                    {
                        if (!string.IsNullOrEmpty(value.ToString()))
                        {
                            value = Convert.ToDateTime(value);
                        }
                        else value = DBNull.Value;

                    }
                    catch { value = DBNull.Value; }
                    break;
                case SqlType.TinyInt: pDbType = SqlDbType.TinyInt; break;
                case SqlType.VarBinary: pDbType = SqlDbType.VarBinary; break;
                case SqlType.VarChar:
                case SqlType.VarCharMax: pDbType = SqlDbType.VarChar; break;
            }

            if (size > 0) parameter = new SqlParameter("@" + paramName, pDbType, size);
            else parameter = new SqlParameter("@" + paramName, pDbType);

            parameter.Direction = direction;
            // An Output parameter with a null value gets no Value assigned; every other parameter
            // takes the value given.
            if (direction != ParameterDirection.Output || value != null) parameter.Value = value;

            return parameter;
        }

        public int RunProc(string procName, List<IDataParameter> prams)
        {
            CreateCommand(procName, prams);
            return cmd.ExecuteNonQuery();
        }
        public void RunProc(string procName, List<IDataParameter> prams, out object objResult)
        {
            CreateCommand(procName, prams);
            // ExecuteScalar returns the first column of the first row of the first result set.
            objResult = cmd.ExecuteScalar();
        }
        public void RunProc(string procName, List<IDataParameter> prams, out DataTable dtResult)
        {
            dtResult = new DataTable("DATA_TABLE");
            CreateCommand(procName, prams);
            da = new SqlDataAdapter(cmd);
            da.Fill(dtResult);
        }
        public void RunProc(string procName, List<IDataParameter> prams, out DataSet dsResult, int tablesCount)
        {
            dsResult = new DataSet();
            CreateCommand(procName, prams);
            da = new SqlDataAdapter(cmd);
            da.Fill(dsResult);
        }
        public void RunProc(string procName, List<IDataParameter> prams, out IDataReader dataReader, int tablesCount)
        {
            CreateCommand(procName, prams);
            // Closing the reader closes Connection, so the next OpenConnection creates a new one.
            dataReader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            
        }


        public void BulkCopy(string tableName, DataTable dataTable)
        {
            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(ConnString))
            {
                // Maps columns by position, so column i of the table goes to column i of the
                // destination table and the column order must match.
                for (int i = 0; i < dataTable.Columns.Count; i++) bulkCopy.ColumnMappings.Add(i, i);
                bulkCopy.DestinationTableName = tableName;
                bulkCopy.WriteToServer(dataTable);
            }
        }


        public object GetOutValue(string name)
        {
            // Returns null when no command has run yet or that command had no parameters.
            return (cmd != null && cmd.Parameters.Count > 0) ? cmd.Parameters["@" + name].Value : null;
        }
        public object GetOutValue(int index)
        {
            return (cmd != null && cmd.Parameters.Count > 0) ? cmd.Parameters[index].Value : null;
        }


        public int ExecuteSQL(string sqlQry)
        {
            OpenConnection();

            cmd = new SqlCommand(sqlQry, (SqlConnection)Connection);
            cmd.CommandType = CommandType.Text;
            cmd.CommandTimeout = CommandTimeOut;
            int rtn = cmd.ExecuteNonQuery();
            // Closes the connection once the statement returns; a later call opens a new one.
            ClosConnection();
            return rtn;
        }
        public DataTable GetSqlDataTable(string sqlQry)
        {
            OpenConnection();

            DataTable dtResult = new DataTable();
            cmd = new SqlCommand(sqlQry, (SqlConnection)Connection);
            cmd.CommandType = CommandType.Text;
            cmd.CommandTimeout = CommandTimeOut;

            da = new SqlDataAdapter(cmd);
            da.Fill(dtResult);

            ClosConnection();
            return dtResult;
        }
        public DataSet GetSqlDataSet(string sqlQry)
        {
            OpenConnection();

            DataSet dsResult = new DataSet();
            cmd = new SqlCommand(sqlQry, (SqlConnection)Connection);
            cmd.CommandType = CommandType.Text;
            cmd.CommandTimeout = CommandTimeOut;

            da = new SqlDataAdapter(cmd);
            da.Fill(dsResult);

            ClosConnection();
            return dsResult;
        }
    }
}
