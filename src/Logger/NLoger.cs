/*
 * Writes one message per call at Trace level to FileName.log in FilePath through NLog, building
 * targets and rules in code. Under one lock it looks for a file target named FileName in the
 * configuration in use, adds that target and a matching rule when missing, or repoints its file
 * paths when present. It then reconfigures loggers and writes through the logger of that name.
 * Files are archived by size under a four-digit number.
 */
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using System.Text;

namespace ELLERIX.Logger
{
    class NLoger : ILog
    {
        /// <summary>Held while the NLog configuration is read or changed and the line written.</summary>
        private static readonly object ConfigLock = new object();

        /// <summary>
        /// Each FileName gets its own target and a rule for the logger of the same name, added to
        /// the configuration in use; the first call, with no configuration yet, creates it.
        /// </summary>
        public void WriteLog(string FilePath, string FileName, string Message)
        {
            try
            {
                // Used only when no configuration exists yet; in the other branch it is replaced
                // by the configuration in use.
                var logConfig = new LoggingConfiguration();
                // This is a LogManager-wide setting, so NLog errors anywhere in the process are
                // raised as exceptions; here they end in the empty catch and the message is
                // dropped.
                NLog.LogManager.ThrowExceptions = true;
                // The header layout is given no text; the content layout, date then message,
                // shapes each line.
                SimpleLayout simpleLayoutHeader = new SimpleLayout();
                SimpleLayout simpleLayoutContent = new SimpleLayout();
                simpleLayoutContent.Text = "${longdate} ${message}";
                LayoutWithHeaderAndFooter simpleLayoutWithHeaderFooter = new LayoutWithHeaderAndFooter();
                simpleLayoutWithHeaderFooter.Header = simpleLayoutHeader;
                simpleLayoutWithHeaderFooter.Layout = simpleLayoutContent;

                lock (ConfigLock)
                {
                    NLog.Logger _logger = NLog.LogManager.GetLogger(FileName);
                    // A null configuration sends the call to the branch that creates and installs
                    // one.
                    if (_logger.Factory.Configuration != null)
                    {
                        var fileTarget = _logger.Factory.Configuration.FindTargetByName(FileName);
                        // A target that already exists under this name is pointed at this call's
                        // folder; otherwise one is added to the configuration in use.
                        if (fileTarget == null)
                        {
                            logConfig = _logger.Factory.Configuration;
                            // Archives use FileName.{####}.log, where {####} takes a four-digit
                            // archive number, once the file passes 5 × 1048576 = 5242880 bytes;
                            // with KeepFileOpen false the file is opened for each write.
                            var fileLogTarget = new FileTarget()
                            {
                                Layout = simpleLayoutWithHeaderFooter,
                                FileName = FilePath + @"\" + FileName + ".log",
                                ArchiveFileName = FilePath + @"\" + FileName + ".{####}.log",
                                ArchiveAboveSize = 1048576 * 5,
                                ConcurrentWrites = true,
                                KeepFileOpen = false,
                                Encoding = Encoding.UTF8,
                                Name = FileName
                            };
                            logConfig.AddTarget(FileName, fileLogTarget);
                            // The rule matches only the logger whose name equals FileName, at
                            // Trace and above, so the Trace call below reaches this target.
                            var logRule = new LoggingRule(FileName, LogLevel.Trace, fileLogTarget);
                            logConfig.LoggingRules.Add(logRule);
                            // Loggers already handed out, _logger included, keep their earlier
                            // targets until this call makes them pick up the new rule.
                            NLog.LogManager.ReconfigExistingLoggers();
                        }
                        else
                        {
                            ((FileTarget)fileTarget).FileName = FilePath + @"\" + FileName + ".log";
                            ((FileTarget)fileTarget).ArchiveFileName = FilePath + @"\" + FileName + ".{####}.log";
                        }
                    }
                    else
                    {
                        var fileLogTarget = new FileTarget()
                        {
                            Layout = simpleLayoutWithHeaderFooter,
                            FileName = FilePath + @"\" + FileName + ".log",
                            ArchiveFileName = FilePath + @"\" + FileName + ".{####}.log",
                            ArchiveAboveSize = 1048576 * 5,
                            ConcurrentWrites = true,
                            KeepFileOpen = false,
                            Encoding = Encoding.UTF8,
                            Name = FileName
                        };
                        logConfig.AddTarget(FileName, fileLogTarget);
                        var logRule = new LoggingRule(FileName, LogLevel.Trace, fileLogTarget);
                        logConfig.LoggingRules.Add(logRule);
                        // Assigning LogManager.Configuration makes it the one in use, so later
                        // calls find it and take the first branch.
                        NLog.LogManager.Configuration = logConfig;
                        NLog.LogManager.ReconfigExistingLoggers();
                    }
                    // Fetched again after reconfiguring so the write goes through the current
                    // rules.
                    _logger = NLog.LogManager.GetLogger(FileName);
                    _logger.Trace(Message);
                }
            }
            catch { }
        }
    }
}
