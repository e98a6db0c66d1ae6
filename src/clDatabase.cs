/*
 * Writes one log entry by passing a date, method name, log mode, priority and description as input
 * parameters to UDP_BI_SAVE_DBLOG on the DSN_BI connection.
 */
using System;
using ELLERIX.SqlWrapper;

namespace ELLERIX
{
    public class clDatabase
    {

        public void saveinDatabase(DateTime tdate, string method, string logmode, string priority, string desc)
        {
            try
            {
                using (DBFactory _dbProc = new DBFactory("DSN_BI"))
                {
                    _dbProc.AddInParam("TDATE", SqlType.DateTime, tdate);
                    _dbProc.AddInParam("METHOD", SqlType.VarChar, method);
                    _dbProc.AddInParam("LOGMODE", SqlType.VarChar, logmode);
                    _dbProc.AddInParam("PRIORITY", SqlType.VarChar, priority);
                    _dbProc.AddInParam("DESC", SqlType.VarChar, desc);
                    _dbProc.RunProc("UDP_BI_SAVE_DBLOG");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from disposing the factory, is rethrown as a plain
                // Exception whose message starts with "DSN_BI ::"; the original exception type is
                // not kept.
                throw new Exception("DSN_BI ::" + ex.Message);
            }
            finally
            {
            }

        }

    }
}
