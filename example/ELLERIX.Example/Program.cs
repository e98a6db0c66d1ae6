using System;
using System.Configuration;
using System.IO;
using ELLERIX.Logger;
using ELLERIX.SqlWrapper;

namespace ELLERIX.Example
{
    /// <summary>
    /// Writes a log entry, calls the stored procedure P_IO (from the test database's setup) on
    /// MariaDB, and prints what came back and where the log line went.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            LogData.Write("Example", "Start", LogMode.Info, "example started");

            using (DBFactory db = new DBFactory("MYSQL"))
            {
                db.AddInParam("A", SqlType.Int, 21);
                db.AddOutParam("B", SqlType.Int, 0);
                db.AddInOutParam("C", SqlType.Int, 0, 1);
                db.RunProc("P_IO");
                Console.WriteLine("P_IO(A = 21, C = 1) gave B = {0}, C = {1}", db.GetOutValue("B"), db.GetOutValue("C"));
            }

            string folder = Path.Combine(Path.GetDirectoryName(ConfigurationManager.AppSettings["ERRORLOG"]),
                DateTime.Now.ToString("yyyyMM"), DateTime.Now.ToString("dd"), "Example");
            Console.WriteLine("The log line went to " + Path.Combine(folder, "Start_Info.txt"));
        }
    }
}
