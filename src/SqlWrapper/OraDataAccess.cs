/*
 * Implements the same IDbMethods interface for Oracle, but every method, plain SQL included, runs
 * on one shared connection kept in conn and opened lazily by OpenConnection. The command and
 * adapter of the latest call stay in fields until Dispose releases all three. Stored procedures
 * hand back rows through REF CURSOR output parameters named cv_1, cv_2 and so on, which the
 * RunProc overloads append after the caller's parameters. Because commands bind by name, the
 * procedure must declare those cursor names and the "v_"-prefixed names that GetSqlParameter
 * produces. GetOutValue reads from whichever command ran last, procedure or plain query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Oracle.DataAccess.Client;


namespace ELLERIX.SqlWrapper
{
    internal class OraDataAccess : IDbMethods, IDisposable
    {
        /// <summary>
        /// Replaced by every CreateCommand and by each plain SQL method, so out values last only
        /// until the next call of either kind.
        /// </summary>
        OracleCommand cmd = null;
        OracleDataAdapter da = null;
        OracleConnection conn = null;


        /// <summary>
        /// The timeout is stored unchanged; unlike the MySQL wrapper, 0 is not replaced by a
        /// default.
        /// </summary>
        public OraDataAccess(string connString, int cmdTimeOut)
        {
            this.ConnString = connString;
            CommandTimeOut = cmdTimeOut;
        }

        #region IDbMethods Implementation
        public string ConnString
        {
            get;
            set;
        }

        public IDbConnection Connection
        {
            get;
            set;
        }

        public int CommandTimeOut { get; set; }

        /// <summary>
        /// The sort and comparison settings from the thread's globalization info are applied to the
        /// session right after Open, making string sorts and comparisons case-insensitive for every
        /// later call on this connection. Any failure is rethrown as a plain Exception carrying
        /// "DB_CONNECTIVITY_FAILURE::" followed by the original message.
        /// </summary>
        public void OpenConnection()
        {
            try
            {
                if (conn == null || conn.State == ConnectionState.Closed)
                {
                    OracleGlobalization oraglob = OracleGlobalization.GetThreadInfo();

                    oraglob.Sort = "BINARY_CI";
                    oraglob.Comparison = "LINGUISTIC";

                    conn = new OracleConnection(ConnString);
                    conn.Open();

                    conn.SetSessionInfo(oraglob);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("DB_CONNECTIVITY_FAILURE::" + ex.Message);
            }
        }

        public void ClosConnection()
        {
            if (conn != null && (conn.State == ConnectionState.Open))
                conn.Close();
        }

        /// <summary>
        /// Each field is set to null after disposal, so a second Dispose does nothing and a later
        /// OpenConnection builds a new connection.
        /// </summary>
        public void Dispose()
        {
            // Clean up command object
            if (cmd != null)
            {
                cmd.Dispose();
                cmd = null;
            }

            // Clean up data adapter
            if (da != null)
            {
                da.Dispose();
                da = null;
            }

            // Clean up connection object
            if (conn != null)
            {
                if (conn.State == ConnectionState.Open)
                    conn.Close();
                conn.Dispose();
                conn = null;
            }
        }


        public void CreateCommand(string procName, List<IDataParameter> prams)
        {
            OpenConnection();

            cmd = new OracleCommand(procName, conn);

            // Binding by name matches parameters to procedure arguments by name rather than
            // position, so the order of the caller's list does not matter.
            cmd.BindByName = true;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandTimeout = this.CommandTimeOut;
            if (prams != null)
            {
                foreach (IDataParameter parameter in prams)
                {
                    cmd.Parameters.Add(parameter);
                }
            }
        }

        /// <summary>
        /// Null or empty values for the character types become DBNull, so "" passed as VarChar is
        /// sent as NULL. Any type not listed keeps the Varchar2 default, and Float is sent as
        /// Decimal.
        /// </summary>
        public IDataParameter GetSqlParameter(string paramName, SqlType dbType, int size, ParameterDirection direction, object value)
        {
            IDataParameter idpOut = null;
            OracleDbType odtType = OracleDbType.Varchar2;

            switch (dbType)
            {
                case SqlType.BigInt:
                    odtType = OracleDbType.Int64;
                    break;
                case SqlType.Binary:
                    odtType = OracleDbType.Blob;
                    break;
                // Bit is sent as a single Byte.
                case SqlType.Bit:
                    odtType = OracleDbType.Byte;
                    break;
                case SqlType.Char:
                    odtType = OracleDbType.Char;
                    if (value == null || string.IsNullOrEmpty(value.ToString())) value = DBNull.Value;
                    break;
                case SqlType.Decimal:
                    odtType = OracleDbType.Decimal;
                    break;
                case SqlType.Float:
                    odtType = OracleDbType.Decimal;
                    break;
                case SqlType.Image:
                    odtType = OracleDbType.Blob;
                    break;
                case SqlType.Int:
                    odtType = OracleDbType.Int32;
                    break;
                case SqlType.NChar:
                    odtType = OracleDbType.NChar;
                    if (value == null || string.IsNullOrEmpty(value.ToString())) value = DBNull.Value;
                    break;
                case SqlType.NText:
                case SqlType.NVarCharMax:
                    odtType = OracleDbType.NClob;
                    if (value == null || string.IsNullOrEmpty(value.ToString())) value = DBNull.Value;
                    break;
                case SqlType.NVarChar:
                    odtType = OracleDbType.NVarchar2;
                    if (value == null || string.IsNullOrEmpty(value.ToString())) value = DBNull.Value;
                    break;
                case SqlType.SmallInt:
                    odtType = OracleDbType.Int16;
                    break;
                case SqlType.Text:
                case SqlType.VarCharMax:
                    odtType = OracleDbType.Clob;
                    if (value == null || string.IsNullOrEmpty(value.ToString())) value = DBNull.Value;
                    break;
                // Empty or unparseable dates become DBNull; a null value throws inside the try and
                // also ends up as DBNull.
                case SqlType.DateTime:
                    odtType = OracleDbType.TimeStamp;
                    try
                    {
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
                    odtType = OracleDbType.Int16;
                    break;
                case SqlType.VarBinary:
                    odtType = OracleDbType.Blob;
                    break;
                case SqlType.VarChar:
                    odtType = OracleDbType.Varchar2;
                    if (value == null || string.IsNullOrEmpty(value.ToString())) value = DBNull.Value;
                    break;
            }

            // Size is applied only when positive; otherwise the provider decides the size.
            if (size > 0)
                idpOut = new OracleParameter("v_" + paramName, odtType, size);
            else
                idpOut = new OracleParameter("v_" + paramName, odtType);

            idpOut.Direction = direction;
            // Output parameters keep no value unless one is supplied; all other directions always
            // receive value.
            if (direction != ParameterDirection.Output || value != null)
                idpOut.Value = value;

            return idpOut;
        }

        public int RunProc(string procName, List<IDataParameter> prams)
        {
            this.CreateCommand(procName, prams);
            return cmd.ExecuteNonQuery();
        }


        /// <summary>
        /// Appends the cursor cv_1, fills a table from it and returns its first cell, or null when
        /// the cursor yields no rows.
        /// </summary>
        public void RunProc(string procName, List<IDataParameter> prams, out object objResult)
        {
            DataTable dtData = new DataTable("DATA_TABLE");

            this.CreateCommand(procName, prams);

            OracleParameter outParam = new OracleParameter();
            outParam.Direction = ParameterDirection.Output;
            outParam.OracleDbType = OracleDbType.RefCursor;
            outParam.ParameterName = "cv_1";
            cmd.Parameters.Add(outParam);

            da = new OracleDataAdapter(cmd);
            da.Fill(dtData);

            if (dtData != null && dtData.Rows.Count > 0)
                objResult = dtData.Rows[0][0];
            else
                objResult = null;
        }

        public void RunProc(string procName, List<IDataParameter> prams, out DataTable dtResult)
        {
            dtResult = new DataTable("DATA_TABLE");

            this.CreateCommand(procName, prams);

            OracleParameter outParam = new OracleParameter();
            outParam.Direction = ParameterDirection.Output;
            outParam.OracleDbType = OracleDbType.RefCursor;
            outParam.ParameterName = "cv_1";
            cmd.Parameters.Add(outParam);

            da = new OracleDataAdapter(cmd);
            da.Fill(dtResult);
        }

        /// <summary>
        /// The do-while always adds cv_1, even when tablesCount is 0 or negative; tablesCount 3
        /// adds cv_1, cv_2 and cv_3, and Fill produces one table per cursor in that order.
        /// </summary>
        public void RunProc(string procName, List<IDataParameter> prams, out DataSet dsResult, int tablesCount)
        {
            dsResult = new DataSet();

            this.CreateCommand(procName, prams);

            int i = 1;
            do
            {
                OracleParameter outParam = new OracleParameter();
                outParam.Direction = ParameterDirection.Output;
                outParam.OracleDbType = OracleDbType.RefCursor;
                outParam.ParameterName = "cv_" + i.ToString();
                cmd.Parameters.Add(outParam);
                i++;
            }
            while (i <= tablesCount);

            da = new OracleDataAdapter(cmd);
            da.Fill(dsResult);
        }

        /// <summary>
        /// Cursors are added as in the DataSet overload, and with CloseConnection, closing the
        /// reader closes conn so the next OpenConnection reopens it.
        /// </summary>
        public void RunProc(String procName, List<IDataParameter> prams, out IDataReader dataReader, int tablesCount)
        {
            this.CreateCommand(procName, prams);

            int i = 1;
            do
            {
                OracleParameter outParam = new OracleParameter();
                outParam.Direction = ParameterDirection.Output;
                outParam.OracleDbType = OracleDbType.RefCursor;
                outParam.ParameterName = "cv_" + i;
                cmd.Parameters.Add(outParam);
                i++;
            }
            while (i <= tablesCount);

            dataReader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
        }


        /// <summary>
        /// OracleBulkCopy opens its own connection from ConnString and runs the copy inside a
        /// transaction of its own, leaving conn untouched.
        /// </summary>
        public void BulkCopy(string tableName, DataTable dataTable)
        {
            using (OracleBulkCopy oraBulk = new OracleBulkCopy(this.ConnString, OracleBulkCopyOptions.UseInternalTransaction))
            {
                oraBulk.DestinationTableName = tableName;

                oraBulk.WriteToServer(dataTable);
            }
        }

        public object GetOutValue(string name)
        {
            if (cmd != null && cmd.Parameters.Count > 0)
                return cmd.Parameters["v_" + name].Value;
            else
                return null;
        }

        public object GetOutValue(int index)
        {
            if (cmd != null && cmd.Parameters.Count > 0)
                return cmd.Parameters[index].Value;
            else
                return null;
        }

        /// <summary>
        /// Runs on the shared connection and leaves it open afterwards.
        /// </summary>
        public int ExecuteSQL(string sqlQry)
        {
            OpenConnection();
            cmd = new OracleCommand(sqlQry, conn);
            cmd.CommandType = CommandType.Text;
            cmd.CommandTimeout = this.CommandTimeOut;

            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Fills from the shared connection and leaves it open.
        /// </summary>
        public DataTable GetSqlDataTable(string sqlQry)
        {
            OpenConnection();
            DataTable dtRet = new DataTable();

            cmd = new OracleCommand(sqlQry, conn);
            cmd.CommandType = CommandType.Text;
            cmd.CommandTimeout = this.CommandTimeOut;
            da = new OracleDataAdapter(cmd);

            da.Fill(dtRet);

            return dtRet;
        }

        public DataSet GetSqlDataSet(string sqlQry)
        {
            OpenConnection();
            DataSet dsRet = new DataSet();

            cmd = new OracleCommand(sqlQry, conn);
            cmd.CommandType = CommandType.Text;
            cmd.CommandTimeout = this.CommandTimeOut;
            da = new OracleDataAdapter(cmd);

            da.Fill(dsRet);

            // Only this plain query method closes the connection afterwards; the next call reopens
            // it and applies the session settings again.
            ClosConnection();
            return dsRet;
        }



        #endregion
    }
}
