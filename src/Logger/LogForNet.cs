/*
 * Writes one message per call to a tab-separated text log through log4net, configured in code
 * rather than from a config file. The first call, found by the repository having no appenders,
 * builds a PatternLayout and a size-rolling HeaderOnceAppender and attaches it to the root logger.
 * Every later call repoints each HeaderOnceAppender at the file for its own FilePath and FileName,
 * so lines go to the file named by the latest call. HeaderOnceAppender writes the column header
 * only into an empty file.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using System;
using System.Linq;
using System.Text;

namespace ELLERIX.Logger
{
    /// <summary>
    /// Builds log4net configuration in code on the first call; later calls only retarget the
    /// existing HeaderOnceAppender instances, one call at a time.
    /// </summary>
    class LogForNet : ILog
    {
        /// <summary>Held from reading the appenders until the line is written.</summary>
        private static readonly object ConfigLock = new object();

        public void WriteLog(string FilePath, string FileName, string Message)
        {
            // Any failure, such as a path that cannot be opened, ends in the empty catch, and the
            // message is then not written.
            try
            {
                lock (ConfigLock)
                {
                    var appenders = log4net.LogManager.GetRepository().GetAppenders();

                    var mylog = default(log4net.ILog);

                    // An empty appender list marks the first call; the layout and appender below
                    // are built only then.
                    if (appenders.Count() == 0)
                    {
                        // Both patterns insert tabs through %property{tab}, so this global
                        // property has to exist before any line is formatted.
                        log4net.GlobalContext.Properties["tab"] = "\t";
                        PatternLayout layout = new PatternLayout();
                        // When LogData.GetClientIP returns "- ", lines hold only date and message;
                        // otherwise they add host name and the request's address, URL and query
                        // string, and the header names the same tab-separated columns in the same
                        // order.
                        if (LogData.GetClientIP() == "- ")
                        {
                            layout.Header = "DATE\tMESSAGE" + Environment.NewLine;
                            layout.ConversionPattern = "%date{yyyy-MM-dd HH:mm:ss.fff}%property{tab}%message%newline";
                        }
                        else
                        {
                            layout.Header = "DATE\tHOSTNAME\tIP\tURL\tQUERYSTRING\tMESSAGE" + Environment.NewLine;
                            layout.ConversionPattern = "%date{yyyy-MM-dd HH:mm:ss.fff}%property{tab}%property{log4net:HostName}%property{tab}%aspnet-request{REMOTE_ADDR}%property{tab}%aspnet-request{URL}%property{tab}%aspnet-request{QUERY_STRING}%property{tab}%message%newline";
                        }

                        // ActivateOptions applies the Header and ConversionPattern set above
                        // before the layout is handed to the appender.
                        layout.ActivateOptions();

                        // The path is FilePath, a backslash, FileName and .txt, e.g. C:\Logs and
                        // App give C:\Logs\App.txt.
                        HeaderOnceAppender rollingFileAppender = new HeaderOnceAppender
                        {

                            File = FilePath + @"\" + FileName + ".txt",
                            Encoding = Encoding.UTF8
                        };
                        rollingFileAppender.Threshold = Level.All;
                        rollingFileAppender.Layout = layout;
                        rollingFileAppender.Name = FileName;
                        rollingFileAppender.AppendToFile = true;
                        rollingFileAppender.RollingStyle = RollingFileAppender.RollingMode.Size;
                        // Rolls at 1024000 bytes; a negative MaxSizeRollBackups keeps every
                        // backup, and with StaticLogFileName and PreserveLogFileNameExtension the
                        // live file keeps its name while backups take a number before the
                        // extension, as App.1.txt.
                        rollingFileAppender.MaxFileSize = 1024000;
                        rollingFileAppender.MaxSizeRollBackups = -1;
                        rollingFileAppender.StaticLogFileName = true;
                        rollingFileAppender.PreserveLogFileNameExtension = true;

                        rollingFileAppender.ActivateOptions();
                        // Attaches the appender to the root logger; setting root to Debug lets the
                        // Info call below through.
                        log4net.Config.BasicConfigurator.Configure(rollingFileAppender);
                        ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root.Level = Level.Debug;

                    }
                    else
                    {
                        // The same appender objects are reused, so settings not reset here, such
                        // as the layout and MaxSizeRollBackups, carry over from the first call;
                        // ActivateOptions reopens the file at the new path.
                        appenders.Where(iAppender => iAppender is HeaderOnceAppender).ToList<log4net.Appender.IAppender>().ForEach(iAppender =>
                        {
                            var appender = iAppender as HeaderOnceAppender;
                            appender.File = FilePath + @"\" + FileName + ".txt";
                            appender.MaxFileSize = 1024000;
                            appender.AppendToFile = true;
                            appender.StaticLogFileName = true;
                            appender.RollingStyle = RollingFileAppender.RollingMode.Size;
                            appender.ActivateOptions();

                        });
                    }
                    // The logger fetched by FileName gets no appender of its own here and writes
                    // through the root's appender.
                    mylog = log4net.LogManager.GetLogger(FileName);
                    mylog.Info(Message);
                }
            }
            catch { }
        }
    }

    class HeaderOnceAppender : RollingFileAppender
    {
        /// <summary>
        /// AcquireLock hands back the file stream, whose length is zero only for a new or empty
        /// file, so reopening or appending to a log that already has lines adds no second header.
        /// </summary>
        protected override void WriteHeader()
        {
            if (this.LockingModel.AcquireLock().Length == 0)
            {
                base.WriteHeader();
            }
        }
    }
}
