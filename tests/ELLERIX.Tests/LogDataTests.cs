/*
 * Exercises LogData.Write through its overloads and reads back the files it leaves in a folder
 * named for the year-month, the day and this test's sub name. Each test writes a few entries, then
 * checks several things: the W3C-style line layout, which file each mode picks, rollover,
 * exception text, the back end that ERRORLOG_TYPE picks, concurrent writers, database and queue
 * saves, and fields taken from a web request. Settings.App and Settings.Connection change
 * configuration only inside their using blocks, so the old value is back before the assertions
 * run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Threading;
using ELLERIX.Logger;
using ELLERIX.SqlWrapper;
using Xunit;

namespace ELLERIX.Tests
{
    /// <summary>
    /// LogData as a caller uses it: settings in the config file (ERRORLOG's folder is
    /// /tmp/ellerix-tests/logs), each test in a SubModule folder of its own.
    /// </summary>
    public class LogDataTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own "Sub" plus 8 hex
        /// characters. That name keeps each test's log folder apart, and it is what the database
        /// and queue tests search on.
        /// </summary>
        private readonly string sub = "Sub" + Guid.NewGuid().ToString("N").Substring(0, 8);

        private string LogFolder
        {
            get { return Path.Combine("/tmp/ellerix-tests/logs", DateTime.Now.ToString("yyyyMM"), DateTime.Now.ToString("dd"), sub); }
        }

        private string[] Lines(string fileName)
        {
            // Throws FileNotFoundException when the expected file was never written, so a missing
            // file fails the test rather than passing as empty.
            return File.ReadAllLines(Path.Combine(LogFolder, fileName));
        }

        private static Exception Thrown()
        {
            // Throwing and catching gives the exception a stack trace, so the logged text carries
            // Source ELLERIX.Tests and Method Thrown. The exception created directly in the test
            // below carries neither.
            try { throw new InvalidOperationException("boom"); }
            catch (Exception ex) { return ex; }
        }

        [Fact]
        public void MessageOverloadsWriteTheW3CLine()
        {
            LogData.Write(sub, "Orders", LogMode.Info, "hello world");
            LogData.Write(sub, "Orders", LogMode.Info, "timed", 25);
            LogData.Write(sub, "Orders", LogMode.Info, "from caller", 7, "/api/orders", "?id=1", "8080", "Agent/1.0 (X11)");
            LogData.Write(sub, "Orders", LogMode.Info, new List<string> { "joined", "list" });

            string[] lines = Lines("Orders_Info.txt");
            // The header is written once, however many entries are appended. Index 2 holds the
            // #Fields line.
            Assert.Equal(1, lines.Count(l => l == "#Version: 1.0"));
            Assert.StartsWith("#Fields: date time s-ip cs-method", lines[2]);
            string[] entries = lines.Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();
            Assert.Equal(4, entries.Length);
            // Every entry has one column per field, which is the #Fields token count less the
            // "#Fields:" token itself. This holds only because spaces inside values become '+' and
            // empty values become '-'.
            Assert.All(entries, e => Assert.Equal(lines[2].Split(' ').Length - 1, e.Split(' ').Length));
            // Without caller details the defaults are '-' for the path and query, 80 for the port,
            // 200 for the status, and 0 for the trailing number.
            Assert.Contains(" " + sub + " - - 80 Info - - 200 - hello+world 0", entries[0]);
            Assert.EndsWith(" timed 25", entries[1]);
            Assert.Contains(" " + sub + " /api/orders ?id=1 8080 Info - Agent/1.0+(X11) 200 - from+caller 7", entries[2]);
            // The list's items are joined with a space, which the encoding then turns into '+'.
            Assert.EndsWith(" joined+list 0", entries[3]);
        }

        [Fact]
        public void ModeDecidesTheFileAndDisableLogDropsOnlyInfoDebugAudit()
        {
            // Error and IOError go to shared Error.txt and IOError.txt files without the module
            // name, while DBError goes to Orders_DBError.txt.
            LogData.Write(sub, "Orders", LogMode.Error, "an error");
            LogData.Write(sub, "Orders", LogMode.DBError, "a db error");
            // This Debug write leaves no file at all, as the directory listing at the end checks.
            LogData.Write(sub, "Orders", LogMode.Debug, "Thread was being aborted.");
            using (Settings.App("DISABLELOG", "Y"))
            {
                LogData.Write(sub, "Orders", LogMode.Audit, "dropped");
                LogData.Write(sub, "Orders", LogMode.IOError, "kept", 1);
            }

            Assert.Contains(Lines("Error.txt"), l => l.Contains("an+error"));
            Assert.Contains(Lines("Orders_DBError.txt"), l => l.Contains("a+db+error"));
            Assert.Contains(Lines("IOError.txt"), l => l.Contains("kept"));
            Assert.Equal(new[] { "Error.txt", "IOError.txt", "Orders_DBError.txt" },
                Directory.GetFiles(LogFolder).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void AFileOverOneMebibyteRollsOverToTheNextNumber()
        {
            Directory.CreateDirectory(LogFolder);
            // The seeded file is exactly 1048576 bytes, so the first write still appends to it.
            // After that write and the extra byte the file is over the limit, and the next write
            // starts Orders_Info_1.txt with its own header.
            File.WriteAllText(Path.Combine(LogFolder, "Orders_Info.txt"), new string('x', 1048576));
            LogData.Write(sub, "Orders", LogMode.Info, "still first");
            File.AppendAllText(Path.Combine(LogFolder, "Orders_Info.txt"), "x");
            LogData.Write(sub, "Orders", LogMode.Info, "rolled");

            Assert.Contains("still+first", File.ReadAllText(Path.Combine(LogFolder, "Orders_Info.txt")));
            string[] rolled = Lines("Orders_Info_1.txt");
            Assert.Equal("#Version: 1.0", rolled[0]);
            Assert.Contains(rolled, l => l.Contains(" rolled "));
        }

        [Fact]
        public void ExceptionOverloadsWriteMessageSourceMethodAndTrace()
        {
            Exception ex = Thrown();
            // Overloads without a number write to Orders_Excep.txt (the writes here, on the next
            // line, and the two at the end of this group). Overloads with a number write to the
            // shared Excep.txt, four of each.
            LogData.Write(sub, "Orders", LogMode.Excep, ex);
            LogData.Write(sub, "Orders", LogMode.Excep, ex, "Caller1");
            LogData.Write(sub, "Orders", LogMode.Excep, ex, 11);
            LogData.Write(sub, "Orders", LogMode.Excep, ex, 12, "Caller2");
            LogData.Write(sub, "Orders", LogMode.Excep, ex, 13, "/u", "?q", "81", "UA");
            LogData.Write(sub, "Orders", LogMode.Excep, ex, 14, "/u", "?q", "81", "UA", "Caller3");
            LogData.Write(sub, "Orders", LogMode.Excep, new Exception("never thrown"));
            // A null exception still writes an entry, with every part of the text left empty.
            LogData.Write(sub, "Orders", LogMode.Excep, (Exception)null);

            string[] named = Lines("Orders_Excep.txt").Where(l => !l.StartsWith("#") && l.Length > 0).ToArray();
            Assert.Equal(4, named.Length);
            Assert.Contains(" Message:boom,Source:ELLERIX.Tests,Method:Thrown,Trace:", named[0]);
            // A caller name is put in front of the text, followed by "::".
            Assert.Contains(" Caller1::Message:boom,Source:", named[1]);
            Assert.EndsWith(" Message:never+thrown,Source:,Method:,Trace: 0", named[2]);
            Assert.EndsWith(" Message:,Source:,Method:,Trace: 0", named[3]);

            string[] shared = Lines("Excep.txt").Where(l => !l.StartsWith("#") && l.Length > 0).ToArray();
            Assert.Equal(4, shared.Length);
            Assert.Contains(" Message:boom,", shared[0]);
            Assert.EndsWith(" 11", shared[0]);
            Assert.Contains(" Caller2::Message:boom,", shared[1]);
            // The five-field overload fills the path, query, port and user agent columns.
            Assert.Contains(" /u ?q 81 Excep - UA 200 - Message:boom,", shared[2]);
            Assert.Contains(" Caller3::Message:boom,", shared[3]);
        }

        [Fact]
        public void ErrorLogTypePicksTheBackEnd()
        {
            // NONE writes plain "date time message" lines with no header and no '+' encoding. NLOG
            // writes Info_Nl.log, with the mode before the module in the name. LOG4NET writes
            // Info_Lf.txt with a tab-separated DATE/MESSAGE header.
            using (Settings.App("ERRORLOG_TYPE", "NONE"))
                LogData.Write(sub, "Plain", LogMode.Info, "plain text");
            using (Settings.App("ERRORLOG_TYPE", "NLOG"))
                LogData.Write(sub, "Nl", LogMode.Info, "through nlog");
            using (Settings.App("ERRORLOG_TYPE", "LOG4NET"))
                LogData.Write(sub, "Lf", LogMode.Info, "through log4net");

            string plain = Lines("Plain_Info.txt").Single();
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d plain text$", plain);
            Assert.Contains(Lines("Info_Nl.log"), l => l.EndsWith(" through nlog"));
            string[] log4 = Lines("Info_Lf.txt");
            Assert.Equal("DATE\tMESSAGE", log4[0]);
            Assert.EndsWith("\tthrough log4net", log4[1]);
        }

        [Theory]
        [InlineData("NLOG", ".log")]
        [InlineData("LOG4NET", ".txt")]
        public void TwoThreadsLoggingToTwoFilesKeepToTheirOwnFile(string type, string extension)
        {
            string[] names = { "One", "Two" };
            using (Settings.App("ERRORLOG_TYPE", type))
            {
                // Two threads each write 200 entries at once. Each file must then hold exactly its
                // own 200 lines and none of the other thread's.
                Thread[] threads = names.Select(name => new Thread(() =>
                {
                    for (int i = 0; i < 200; i++) LogData.Write(sub, name, LogMode.Info, name + " line");
                })).ToArray();
                foreach (Thread thread in threads) thread.Start();
                foreach (Thread thread in threads) thread.Join();
            }

            foreach (string name in names)
            {
                string[] entries = Lines("Info_" + name + extension).Where(l => l.EndsWith(" line")).ToArray();
                Assert.Equal(200, entries.Length);
                Assert.All(entries, l => Assert.EndsWith(name + " line", l));
            }
        }

        /// <summary>DSN_BI on MariaDB, then on the SQL Server stand-in.</summary>
        [Theory]
        [InlineData("MYSQL")]
        [InlineData("MSSQL")]
        public void ErrorEntriesAreSavedThroughTheDatabaseProcedure(string dsnBi)
        {
            // DSN_BI is pointed at the MYSQL or MSSQL connection for the writes, and the rows are
            // always read back through the MYSQL connection.
            using (Settings.Connection("DSN_BI", dsnBi))
            {
                LogData.Write(sub, "Orders", LogMode.Error, "saved error", 3);
                LogData.Write(sub, "Orders", LogMode.DBError, "saved db error", 4);
                LogData.Write(sub, "Orders", LogMode.Info, "not saved", 5);
            }

            using (DBFactory db = new DBFactory("MYSQL"))
            {
                // Sorting DESC descending puts "saved error" before "saved db error", because 'e'
                // sorts after 'd'.
                DataTable rows = db.GetDataTable("SELECT LOGMODE, PRIORITY, `DESC` FROM BI_DBLOG WHERE METHOD = '" + sub + "' ORDER BY `DESC` DESC");
                Assert.Equal(2, rows.Rows.Count);
                // Error is saved with PRIORITY "2" and DBError with "1", and the Info entry is not
                // saved.
                Assert.Equal(new object[] { "Error", "2", "saved error" }, rows.Rows[0].ItemArray);
                Assert.Equal(new object[] { "DBError", "1", "saved db error" }, rows.Rows[1].ItemArray);
            }
        }

        [Fact]
        public void ErrorEntriesArePushedToTheQueueForAnyOtherLogingMode()
        {
            // LOGING_MODE Q sends the entry to the private queue exception_logs instead of the
            // database.
            using (Settings.App("LOGING_MODE", "Q"))
                LogData.Write(sub, "Orders", LogMode.IOError, "queued entry", 2);

            MessageQueue queue = new MessageQueue(".\\private$\\exception_logs");
            queue.Formatter = new XmlMessageFormatter(new[] { typeof(string) });
            Message message;
            // Messages from other runs may still sit in the queue, so receiving goes on until the
            // body holds this test's name. Receive throws once 10 seconds pass with nothing to
            // read.
            do message = queue.Receive(TimeSpan.FromSeconds(10));
            while (!((string)message.Body).Contains(sub));
            Assert.Equal("LOGS", message.Label);
            // The body ends with pipe-separated fields: sub name, mode, number, message.
            Assert.EndsWith("|" + sub + "|IOError|2|queued entry", (string)message.Body);
        }

        [Fact]
        public void InARequestTheFieldsComeFromHttpContextAndContextIsCollected()
        {
            // The write runs inside the hosted /app application with a request in
            // HttpContext.Current. The path, query, port, user agent and the X-Forwarded-For
            // address then fill the fields, and the two appended steps reach Context.txt joined by
            // a space.
            WebApp.Start().LogInARequest(sub);

            Assert.Contains(Lines("Orders_Info.txt"), l => l.Contains(" /app/page.aspx ?id=7 80 Info 198.51.100.7 Browser/2.0+(X11) 200 - in+a+request "));
            Assert.Contains(Lines("Context.txt"), l => l.Contains(" step+one+step+two "));
        }
    }
}
