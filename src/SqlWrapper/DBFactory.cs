/*
 * Gives callers one entry point for database work, whatever the provider. A constructor looks up a
 * named connection string in configuration and uses its provider name to create the matching
 * IDbMethods implementation and set Database. Callers build provider-specific parameters into
 * dbParams with the Add…Param methods, run a RunProc overload that passes that list on, and then
 * read results with GetOutValue. The list is kept across calls until ClearParams starts a new one.
 * Errors whose message carries DB_CONNECTIVITY_FAILURE trigger an alert email before they are
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Net.Mail;
using System.Web.Configuration;
using System.Collections;

namespace ELLERIX.SqlWrapper
{
    public sealed class DBFactory : IDisposable
    {
        /// <summary>
        /// Size given to integer Output and InputOutput parameters when the caller passes no
        /// positive size.
        /// </summary>
        private int intDefaultSize = 9;
        /// <summary>
        /// Size given to Decimal and Float Output and InputOutput parameters when no positive size
        /// is passed.
        /// </summary>
        private int longDefaultSize = 10;

        public DatabaseType Database { get; set; }

        /// <summary>
        /// Key name used only in the alert email text. The constructors that use the default key
        /// leave it empty.
        /// </summary>
        string keyname = string.Empty;
        /// <summary>
        /// Implementation chosen by FillDBO; every data method below hands its work to it.
        /// </summary>
        IDbMethods DBMethods = null;
        private List<IDataParameter> dbParams = new List<IDataParameter>();
        /// <summary>
        /// Returns the live list, so callers see and can change the same parameters that RunProc
        /// will send.
        /// </summary>
        public List<IDataParameter> DbParams { get { return dbParams; } }


        /// <summary>
        /// Uses the default connection key and a command timeout of 120 seconds.
        /// </summary>
        public DBFactory()
        {
            int cmdTimeOut = 120;
            FillDBO(getDefaultConnectionKey(), cmdTimeOut);
        }
        public DBFactory(string connKeyName)
        {
            keyname = connKeyName;
            int cmdTimeOut = 120;
            FillDBO(connKeyName, cmdTimeOut);
        }
        public DBFactory(int commandTimeOut)
        {
            FillDBO(getDefaultConnectionKey(), commandTimeOut);
        }
        public DBFactory(string connKeyName, int commandTimeOut)
        {
            keyname = connKeyName;
            FillDBO(connKeyName, commandTimeOut);
        }
        /// <summary>
        /// Throws when the key is not under connectionStrings. The provider name is compared in
        /// lower case, and any provider name not listed here falls through to SQL Server.
        /// </summary>
        private void FillDBO(string connKeyName, int commandTimeOut)
        {
            string connectionString;
            if (ConfigurationManager.ConnectionStrings[connKeyName] == null)
            {
                throw new Exception("Connection Key not defined");
            }
            connectionString = ConfigurationManager.ConnectionStrings[connKeyName].ConnectionString;
            switch (ConfigurationManager.ConnectionStrings[connKeyName].ProviderName.ToLower())
            {
                case "system.data.oracleclient":
                    Database = DatabaseType.ORACLE;
                    DBMethods = new OracleData(connectionString, commandTimeOut);
                    break;
                case "oracle.dataaccess.client":
                    Database = DatabaseType.ORACLE;
                    DBMethods = new OraDataAccess(connectionString, commandTimeOut);
                    break;
                case "ibm.data.db2":
                    Database = DatabaseType.DB2;
                    DBMethods = new DB2Data(connectionString, commandTimeOut);
                    break;
                case "mysql.data.mysqlclient":
                    Database = DatabaseType.MYSQL;
                    DBMethods = new MySQLData(connectionString, commandTimeOut);
                    break;
                default:
                    Database = DatabaseType.MSSQL;
                    DBMethods = new MsSqlData(connectionString, commandTimeOut);
                    break;
            }
        }


        /// <summary>
        /// Empties the old list and then replaces it. A list taken earlier through DbParams stays
        /// empty, and RunProc no longer sends it.
        /// </summary>
        public void ClearParams()
        {
            if (dbParams != null && dbParams.Count > 0) dbParams.Clear();
            dbParams = new List<IDataParameter>();
        }
        public object GetOutValue(string name)
        {
            return DBMethods.GetOutValue(name);
        }
        public object GetOutValue(int index)
        {
            return DBMethods.GetOutValue(index);
        }
        public void AddInParam(string paramName, SqlType sqlType, object value)
        {
            if (paramName.Trim().Length == 0 || paramName.Trim().Length > 28) throw new Exception("INVALID_PARAM_NAME:: Max length for parameter is 28 characters.");

            IDataParameter buildParam = DBMethods.GetSqlParameter(paramName.ToUpper(), sqlType, 0, ParameterDirection.Input, value);
            dbParams.Add(buildParam);
        }
        public void AddInParam(string paramName, SqlType sqlType, int paramSize, object value)
        {
            if (paramName.Trim().Length == 0 || paramName.Trim().Length > 28) throw new Exception("INVALID_PARAM_NAME:: Max length for parameter is 28 characters.");

            IDataParameter buildParam = DBMethods.GetSqlParameter(paramName.ToUpper(), sqlType, paramSize, ParameterDirection.Input, value);
            dbParams.Add(buildParam);
        }
        /// <summary>
        /// With a size of 0 or less, integer types get 9, Decimal and Float get 10, and any other
        /// type throws INVALID_PARAM_SIZE. For example, ("Total", Int, 0) gets size 9. The value
        /// passed on is null, so the parameter's Value stays unset.
        /// </summary>
        public void AddOutParam(string paramName, SqlType sqlType, int size)
        {
            if (paramName.Trim().Length == 0 || paramName.Trim().Length > 28) throw new Exception("INVALID_PARAM_NAME:: Parameter name should not exceed 28 characters.");

            IDataParameter buildParam;
            if (size <= 0)
            {
                switch (sqlType)
                {
                    case SqlType.BigInt:
                    case SqlType.Int:
                    case SqlType.SmallInt:
                    case SqlType.TinyInt:
                        size = intDefaultSize;
                        break;
                    case SqlType.Decimal:
                    case SqlType.Float:
                        size = longDefaultSize;
                        break;
                    default:
                        throw new Exception("INVALID_PARAM_SIZE:: Parameter Size should be >0");
                }
            }
            buildParam = DBMethods.GetSqlParameter(paramName.ToUpper(), sqlType, size, ParameterDirection.Output, null);
            dbParams.Add(buildParam);
        }
        /// <summary>
        /// Uses the same size rules as AddOutParam, but also sends the caller's value in.
        /// </summary>
        public void AddInOutParam(string paramName, SqlType sqlType, int size, object value)
        {
            if (paramName.Trim().Length == 0 || paramName.Trim().Length > 28) throw new Exception("INVALID_PARAM_NAME:: Parameter name should not exceed 28 characters.");

            IDataParameter buildParam;
            if (size <= 0)
            {
                switch (sqlType)
                {
                    case SqlType.BigInt:
                    case SqlType.Int:
                    case SqlType.SmallInt:
                    case SqlType.TinyInt:
                        size = intDefaultSize;
                        break;
                    case SqlType.Decimal:
                    case SqlType.Float:
                        size = longDefaultSize;
                        break;
                    default:
                        throw new Exception("INVALID_PARAM_SIZE:: Parameter Size should be >0");
                }
            }
            buildParam = DBMethods.GetSqlParameter(paramName.ToUpper(), sqlType, size, ParameterDirection.InputOutput, value);
            dbParams.Add(buildParam);
        }


        /// <summary>
        /// Tests the connection by opening it and reports any exception as false. A connection that
        /// opens is left open.
        /// </summary>
        public bool IsValidConnection()
        {
            try
            {
                DBMethods.OpenConnection();
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                
            }
        }

        /// <summary>
        /// Mails the message only when EMAIL_CREDENTIALS, EMAIL_FROM and EMAIL_TO all have values.
        /// EMAIL_CREDENTIALS is split on '|' and must have exactly three parts: SMTP host, user
        /// name and password. Every failure here is swallowed, so the caller can still rethrow the
        /// database exception.
        /// </summary>
        private void sendEmail(string message)
        {
            string emailCredentials = string.Empty;
            string emailFrom = string.Empty;
            string emailTo = string.Empty;
            try
            {
                emailCredentials = clGeneral.getCongigVal("EMAIL_CREDENTIALS");
                emailFrom = clGeneral.getCongigVal("EMAIL_FROM");
                emailTo = clGeneral.getCongigVal("EMAIL_TO");
                if (!string.IsNullOrEmpty(emailCredentials) && !string.IsNullOrEmpty(emailFrom) && !string.IsNullOrEmpty(emailTo))
                {
                    StringBuilder strb = new StringBuilder();
                    strb.Append("Whicredentilasle Conecting to the databse with key " + keyname + " we gettting this error.");
                    strb.Append(message);

                    string[] credentials = emailCredentials.Split(new char[] { '|' });
                    if (credentials.Length == 3)
                    {
                        using (MailMessage mail = new MailMessage(emailFrom, emailTo, clGeneral.getCongigVal("EMAIL_SUBJECT"), strb.ToString()))
                        {
                            mail.IsBodyHtml = true;
                            using (System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient(credentials[0]))
                            {
                                // Timeout is in milliseconds: the send is given 100 seconds.
                                smtp.Timeout = 100000;
                                smtp.UseDefaultCredentials = false;
                                smtp.Credentials = new System.Net.NetworkCredential(credentials[1], credentials[2], "");
                                smtp.Send(mail);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
            }
        }

        /// <summary>
        /// Runs the procedure with the current dbParams and returns ExecuteNonQuery's result.
        /// DB2Data and MsSqlData put DB_CONNECTIVITY_FAILURE in the message when opening fails, and
        /// that message triggers the email. Every exception is rethrown either way.
        /// </summary>
        public int RunProc(string procName)
        {
            try
            {
                return DBMethods.RunProc(procName, dbParams);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("DB_CONNECTIVITY_FAILURE"))
                {
                    sendEmail(ex.Message);
                }
                throw ex;
            }
            finally
            {
                
            }
        }
        /// <summary>
        /// The value comes from the implementation: MsSqlData uses ExecuteScalar, and DB2Data
        /// returns the first cell of a filled table.
        /// </summary>
        public void RunProc(string procName, out object returnValue)
        {
            try
            {
                DBMethods.RunProc(procName, dbParams, out returnValue);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("DB_CONNECTIVITY_FAILURE"))
                {
                    sendEmail(ex.Message);
                }
                throw ex;
            }
            finally
            {
                
            }
        }
        /// <summary>
        /// The table created here is replaced by the one the implementation creates and fills.
        /// </summary>
        public void RunProc(string procName, out DataTable dataTable)
        {
            dataTable = new DataTable("DATA_TABLE");
            try
            {
                DBMethods.RunProc(procName, dbParams, out dataTable);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("DB_CONNECTIVITY_FAILURE"))
                {
                    sendEmail(ex.Message);
                }
                throw ex;
            }
            finally
            {
                
            }
        }
        /// <summary>
        /// tablesCount is passed through unchanged.
        /// </summary>
        public void RunProc(string procName, out DataSet dataSet, int tablesCount)
        {
            dataSet = new DataSet();
            try
            {
                DBMethods.RunProc(procName, dbParams, out dataSet, tablesCount);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("DB_CONNECTIVITY_FAILURE"))
                {
                    sendEmail(ex.Message);
                }
                throw ex;
            }
            finally
            {
                
            }
        }
        /// <summary>
        /// The reader closes the connection when the reader itself is closed, so the caller must
        /// close or dispose it.
        /// </summary>
        public void RunProc(string procName, out IDataReader dataReader, int tablesCount)
        {
            try
            {
                DBMethods.RunProc(procName, dbParams, out dataReader, tablesCount);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("DB_CONNECTIVITY_FAILURE"))
                {
                    sendEmail(ex.Message);
                }
                throw ex;
            }
            finally
            {
                
            }
        }


        /// <summary>
        /// Lets the implementation release its command, adapter and connection.
        /// </summary>
        public void Dispose()
        {
            DBMethods.Dispose();
        }

        /// <summary>
        /// Unlike RunProc, a connectivity failure here sends no email. Exceptions are only
        /// rethrown.
        /// </summary>
        public void BulkCopy(string tableName, DataTable dataTable)
        {
            try
            {
                DBMethods.BulkCopy(tableName, dataTable);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                
            }
        }


        /// <summary>
        /// Runs SQL text directly and does not attach dbParams.
        /// </summary>
        public int ExecuteSQL(string Sql)
        {
            try
            {
                return DBMethods.ExecuteSQL(Sql);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
            }
        }

        public DataTable GetDataTable(string sqlQry)
        {
            try
            {
                return DBMethods.GetSqlDataTable(sqlQry);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
               
            }
        }

        public DataSet GetDataSet(string sqlQry)
        {
            try
            {
                return DBMethods.GetSqlDataSet(sqlQry);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                
            }
        }


        /// <summary>
        /// Reads defaultDatabase from the dataConfiguration section when that section is a
        /// Hashtable. Any error, including a section of another type that fails the cast, is
        /// ignored.
        /// </summary>
        public static string getDefaultConnectionKey()
        {
            string databaseKeyName = string.Empty;
            try
            {
                Hashtable dataConfig = (Hashtable)WebConfigurationManager.GetSection("dataConfiguration");
                if (dataConfig != null)
                    databaseKeyName = (string)dataConfig["defaultDatabase"];
            }
            catch { }

            // Falls back to the key "ConnectionString" when the setting is empty or missing.
            return string.IsNullOrEmpty(databaseKeyName) ? "ConnectionString" : databaseKeyName;
        }
    }
}
