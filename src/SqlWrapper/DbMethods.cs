using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using log4net;
using log4net.Config;

namespace ELLERIX.SqlWrapper
{
    /// <summary>
    /// Common contract for the database back ends listed in DatabaseType.
    /// </summary>
    internal interface IDbMethods
    {
        string ConnString { get; set; }
        IDbConnection Connection { get; set; }
        int CommandTimeOut { get; set; }
        void OpenConnection();
        void ClosConnection();
        void Dispose();
        void CreateCommand(string procName, List<IDataParameter> prams);

        IDataParameter GetSqlParameter(string paramName, SqlType dbType, int size, ParameterDirection direction,
            object value);

        int RunProc(string procName, List<IDataParameter> prams);
        void RunProc(string procName, List<IDataParameter> prams, out object objResult);
        void RunProc(string procName, List<IDataParameter> prams, out DataTable dtResult);
        /// <summary>
        /// tablesCount is the number of result sets the procedure is expected to return.
        /// </summary>
        void RunProc(string procName, List<IDataParameter> prams, out DataSet dsResult, int tablesCount);
        void RunProc(string procName, List<IDataParameter> prams, out IDataReader dataReader, int tablesCount);
        void BulkCopy(string tableName, DataTable dataTable);
        object GetOutValue(string name);
        object GetOutValue(int index);
        int ExecuteSQL(string Sql);
        DataTable GetSqlDataTable(string Sql);
        DataSet GetSqlDataSet(string Sql);

    }

    /// <summary>
    /// These are provider-neutral column types. Each implementation maps them to its own parameter
    /// types.
    /// </summary>
    public enum SqlType
    {
        /// <summary>
        /// A 64-bit signed integer.
        /// </summary>
        BigInt,

        /// <summary>
        /// A fixed-length stream of binary data ranging between 1 and 
        /// 8,000 bytes.
        /// </summary>
        Binary,

        /// <summary>
        /// A boolean value.
        /// </summary>
        Bit,

        /// <summary>
        /// A fixed-length stream of non-Unicode characters ranging between 1
        /// and 8,000 characters.
        /// </summary>
        Char,

        /// <summary>
        /// A fixed precision and scale numeric value.
        /// </summary>
        Decimal,

        /// <summary>
        /// A floating point number within the range of -1.79E +308 through 1.79E +308.
        /// </summary>
        Float,

        /// <summary>
        /// A variable-length stream of binary data ranging from 0 to 2^31 (or 2,147,483,647) bytes.
        /// </summary>
        Image,

        /// <summary>
        /// A 32-bit signed integer.
        /// </summary>
        Int,

        /// <summary>
        /// A fixed-length, Unicode data ranging from 1 to 4,000 characters.
        /// </summary>
        NChar,

        /// <summary>
        /// A variable-length, Unicode data stream with a maximum length of 2^31 - 1 (or 2,147,483,647) characters.
        /// </summary>
        NText,

        /// <summary>
        /// A variable-length, Unicode data with a maximum of 4,000 characters.
        /// </summary>
        NVarChar,
        /// <summary>
        /// A variable-length, Unicode data with a maximum.
        /// </summary>
        NVarCharMax,
        /// <summary>
        /// A 16-bit signed integer.
        /// </summary>
        SmallInt,

        /// <summary>
        /// A variable-length stream of non-Unicode data with a maximum length of 2^31 - 1 (or 2,147,483,647) characters.
        /// </summary>
        Text,

        /// <summary>
        /// A date and time value.
        /// </summary>
        DateTime,

        /// <summary>
        /// A 8-bit unsigned integer.
        /// </summary>
        TinyInt,

        /// <summary>
        /// A variable-length stream of binary data ranging from 1 to 8,000 bytes.
        /// </summary>
        VarBinary,

        /// <summary>
        /// A variable-length stream of non-Unicode characters ranging from 1 to 8,000 characters.
        /// </summary>
        VarChar,

        /// <summary>
        /// Maximum number of characters variable-length stream of non-Unicode characters
        /// </summary>
        VarCharMax,

    }

    /// <summary>
    /// The values start at 1, so a default of 0 matches no database.
    /// </summary>
    public enum DatabaseType
    {
        MSSQL = 1,
        ORACLE = 2,
        DB2 = 3,
        MYSQL = 4
    }
}
