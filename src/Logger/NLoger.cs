using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using System.Text;

namespace ELLERIX.Logger
{
    class NLoger : ILog
    {
        /// <summary>
        /// Builds a new configuration on every call. Assigning it replaces the whole NLog
        /// configuration, so only this FileName's target stays active.
        /// </summary>
        public void WriteLog(string FilePath, string FileName, string Message)
        {
            try
            {
                var logConfig = new LoggingConfiguration();
                // This makes NLog throw on its own errors, which the empty catch below then
                // swallows.
                NLog.LogManager.ThrowExceptions = true;
                SimpleLayout simpleLayoutHeader = new SimpleLayout();
                SimpleLayout simpleLayoutContent = new SimpleLayout();
                simpleLayoutContent.Text = "${longdate} ${message}";
                LayoutWithHeaderAndFooter sImpleLayoutWithHeaderFooter = new LayoutWithHeaderAndFooter();
                sImpleLayoutWithHeaderFooter.Header = simpleLayoutHeader;
                sImpleLayoutWithHeaderFooter.Layout = simpleLayoutContent;

                NLog.Logger _logger = NLog.LogManager.GetLogger(FileName);
                if (_logger.Factory.Configuration != null)
                {
                    var fileTarget = _logger.Factory.Configuration.FindTargetByName(FileName);
                    // A target that already exists under this name is reused as is; otherwise the
                    // configuration is replaced.
                    if (fileTarget == null)
                    {
                        var fileLogTarget = new FileTarget()
                        {
                            Layout = sImpleLayoutWithHeaderFooter,
                            FileName = FilePath + @"\" + FileName + ".log",
                            ArchiveFileName = FilePath + @"\" + FileName + ".{####}.log",
                            ArchiveAboveSize = 1048576 * 5,
                            ConcurrentWrites = true,
                            KeepFileOpen = false,
                            Encoding = Encoding.UTF8,
                            Name = FileName
                        };
                        logConfig.AddTarget(FileName, fileLogTarget);
                        var logInfo = new LoggingRule("*", LogLevel.Trace, fileLogTarget);
                        logConfig.LoggingRules.Add(logInfo);
                        NLog.LogManager.Configuration = logConfig;
                        NLog.LogManager.ReconfigExistingLoggers();
                    }
                }
                else
                {
                    var fileLogTarget = new FileTarget()
                    {
                        Layout = sImpleLayoutWithHeaderFooter,
                        FileName = FilePath + @"\" + FileName + ".log",
                        ArchiveFileName = FilePath + @"\" + FileName + "{####}.log",
                        ArchiveAboveSize = 1048576 * 5,
                        ConcurrentWrites = true,
                        KeepFileOpen = false,
                        Encoding = Encoding.UTF8,
                        Name = FileName
                    };
                    logConfig.AddTarget(FileName, fileLogTarget);
                    var logInfo = new LoggingRule("*", LogLevel.Trace, fileLogTarget);
                    logConfig.LoggingRules.Add(logInfo);
                    NLog.LogManager.Configuration = logConfig;
                    NLog.LogManager.ReconfigExistingLoggers();
                }
                _logger = NLog.LogManager.GetLogger(FileName);
                _logger.Trace(Message);
            }
            catch { }
        }
    }
}
