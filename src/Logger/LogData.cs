/*
 * Writes log entries as text files in a dated folder tree under the directory of the ERRORLOG
 * setting, and for the error modes also hands them to a database or a queue. The public Write
 * overloads decide per mode whether DISABLELOG applies, whether the caller's file name is kept and
 * which priority code to use. They then build the folder <dir>\yyyyMM\dd\SubModule, let
 * GetCurrentFileName pick a file that rolls over past 1 MiB, and append a W3C-style line through
 * LogFile. The four-argument string overload instead reads ERRORLOG_TYPE and routes to an ILog
 * implementation, a plain-text writer or the W3C writer. Request details come from the current
 * HttpContext when there is one, and AppendToContext and WriteContext build up and flush a
 * per-request buffer in HttpContext.Items. Every public entry point swallows its own exceptions,
 * and appends to files are serialised by one shared static lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;

namespace ELLERIX.Logger
{
    /// <summary>
    /// Static, so every caller shares FileLock. Nothing is cached here, so the app settings are
    /// looked up again on each entry.
    /// </summary>
    public static class LogData
    {
        /// <summary>Held while a log file is checked and written, one writer at a time.</summary>
        private static readonly object FileLock = new object();

        /// <summary>
        /// Fallback target of the four-argument string Write when ERRORLOG_TYPE is not NLOG,
        /// LOG4NET or NONE. Whatever the mode, it writes only the file line, with time-taken "0",
        /// and never hands off to the database or queue.
        /// </summary>
        private static void WriteW3CLog(string SubModule, string FileName, LogMode logMode, string sMessage)
        {
            try
            {
                // Info, Debug and Audit are skipped when DISABLELOG is "Y", and they keep
                // FileName. DBError also keeps FileName. Every other mode (Error, Excep, IOError,
                // Context) drops it, so those entries go to a file named only by the mode, such as
                // Error.txt.
                switch (logMode)
                {
                    case LogMode.Info:
                    case LogMode.Debug:
                    case LogMode.Audit:
                        if (clGeneral.getCongigVal("DISABLELOG") == "Y")
                            return;
                        break;
                    case LogMode.DBError:
                        break;
                    default:
                        FileName = string.Empty;
                        break;
                }

                // Messages containing this text, in any case, are dropped. A null sMessage throws
                // here and the catch swallows it.
                if (sMessage.Trim().ToUpper().Contains("THREAD WAS BEING ABORTED."))
                    return;

                // Only the directory part of ERRORLOG is used. With C:\Logs\app.txt this keeps
                // C:\Logs and adds the year-month and day folders, giving C:\Logs\<yyyyMM>\<dd>.
                string sPath = Path.GetDirectoryName(GetAppSettingsValue("ERRORLOG"));
                sPath = sPath + "\\" + GetDateTime().ToString("yyyyMM") + "\\" + GetDateTime().ToString("dd");

                // A null SubModule throws on Trim and the entry is lost. A blank one writes
                // straight into the day folder.
                if (!string.IsNullOrEmpty(SubModule.Trim()))
                    sPath = sPath + "\\" + SubModule;

                // The folder is created before GetCurrentFileName runs, because that method probes
                // the existing files in it for rollover.
                if (!Directory.Exists(sPath))
                    Directory.CreateDirectory(sPath);

                // GetCurrentFileName returns a bare file name, so the folder is joined on again
                // here.
                sPath =
                    sPath + "\\" + GetCurrentFileName(sPath, FileName, logMode.ToString(), 0);

                LogFile(sPath, SubModule, logMode.ToString(), sMessage, "0");
            }
            catch
            {
                //protect this module from failing
            }
        }

        /// <summary>
        /// Logs a text message with a duration measured by the caller. Error and IOError go to the
        /// database or queue with priority "2", and Excep and DBError with "1". All four of these
        /// modes drop FileName. Info, Debug and Audit obey DISABLELOG and keep FileName, and
        /// Context only drops it.
        /// </summary>
        public static void Write(string SubModule, string FileName, LogMode logMode, string sMessage, int timeTaken)
        {
            bool isDbLog = false;
            string statusCode = "2";
            try
            {
                switch (logMode)
                {
                    case LogMode.Info:
                    case LogMode.Debug:
                    case LogMode.Audit:
                        if (clGeneral.getCongigVal("DISABLELOG") == "Y")
                            return;
                        break;
                    case LogMode.Error:
                    case LogMode.IOError:
                        isDbLog = true;
                        FileName = string.Empty;
                        break;
                    case LogMode.Excep:
                    case LogMode.DBError:
                        isDbLog = true;
                        FileName = string.Empty;
                        statusCode = "1";
                        break;
                    default:
                        FileName = string.Empty;
                        break;
                }

                // The abort filter runs after the DISABLELOG check, so a disabled Info entry
                // returns before the message is read at all.
                if (sMessage.Trim().ToUpper().Contains("THREAD WAS BEING ABORTED.")) return;

                string sPath = Path.GetDirectoryName(GetAppSettingsValue("ERRORLOG"));
                sPath = sPath + "\\" + GetDateTime().ToString("yyyyMM") + "\\" + GetDateTime().ToString("dd");

                if (!string.IsNullOrEmpty(SubModule.Trim()))
                    sPath = sPath + "\\" + SubModule;

                if (!Directory.Exists(sPath))
                    Directory.CreateDirectory(sPath);

                sPath =
                    sPath + "\\" + GetCurrentFileName(sPath, FileName, logMode.ToString(), 0);

                // The file is written before the database or queue. If saveToDatabaseOrQueue throws,
                // the file entry has already been kept and the exception is swallowed below.
                LogFile(sPath, SubModule, logMode.ToString(), sMessage, timeTaken.ToString());
                // isDbLog is set only by the four error modes above, so Info, Debug, Audit and
                // Context entries stay in the file only.
                if (isDbLog)
                    saveToDatabaseOrQueue(SubModule, logMode.ToString(), statusCode, sMessage);
            }
            catch
            {
                //protect this module from failing
            }
        }

        /// <summary>
        /// Same mode table as the duration overload above. The URI stem, query, port and user agent
        /// come from the caller rather than from the current request, but the client IP is still
        /// read from HttpContext.
        /// </summary>
        public static void Write(string SubModule, string FileName, LogMode logMode, string sMessage, int timeTaken,
            string uriStream, string uriQuery, string uriPort, string userAgent)
        {
            bool isDbLog = false;
            string statusCode = "2";
            try
            {
                switch (logMode)
                {
                    case LogMode.Info:
                    case LogMode.Debug:
                    case LogMode.Audit:
                        if (clGeneral.getCongigVal("DISABLELOG") == "Y")
                            return;
                        break;
                    case LogMode.Error:
                    case LogMode.IOError:
                        isDbLog = true;
                        FileName = string.Empty;
                        break;
                    case LogMode.Excep:
                    case LogMode.DBError:
                        isDbLog = true;
                        FileName = string.Empty;
                        statusCode = "1";
                        break;
                    default:
                        FileName = string.Empty;
                        break;
                }

                if (sMessage.Trim().ToUpper().Contains("THREAD WAS BEING ABORTED.")) return;

                string sPath = Path.GetDirectoryName(GetAppSettingsValue("ERRORLOG"));
                sPath = sPath + "\\" + GetDateTime().ToString("yyyyMM") + "\\" + GetDateTime().ToString("dd");

                if (!string.IsNullOrEmpty(SubModule.Trim()))
                    sPath = sPath + "\\" + SubModule;

                if (!Directory.Exists(sPath))
                    Directory.CreateDirectory(sPath);

                sPath =
                    sPath + "\\" + GetCurrentFileName(sPath, FileName, logMode.ToString(), 0);

                // The caller's port replaces the fixed 80 that the other LogFile writes.
                LogFile(sPath, SubModule, logMode.ToString(), sMessage, timeTaken.ToString(), uriStream, uriQuery, uriPort, userAgent);

                if (isDbLog)
                    saveToDatabaseOrQueue(SubModule, logMode.ToString(), statusCode, sMessage);
            }
            catch
            {
                //protect this module from failing
            }
        }

        /// <summary>
        /// Logs an exception flattened into one message. Unlike the duration overloads, Excep and
        /// DBError keep the caller's FileName here. The file's mode part is always Excep while the
        /// line's mode field shows logMode, so an Error entry lands in Excep.txt but reads Error.
        /// </summary>
        public static void Write(string SubModule, string FileName, LogMode logMode, Exception ex)
        {
            bool isDbLog = false;
            string statusCode = "2";
            try
            {
                switch (logMode)
                {
                    case LogMode.Info:
                    case LogMode.Debug:
                    case LogMode.Audit:
                        if (clGeneral.getCongigVal("DISABLELOG") == "Y")
                            return;
                        break;
                    case LogMode.Error:
                    case LogMode.IOError:
                        isDbLog = true;
                        FileName = string.Empty;
                        break;
                    case LogMode.Excep:
                    case LogMode.DBError:
                        isDbLog = true;
                        statusCode = "1";
                        break;
                    default:
                        FileName = string.Empty;
                        break;
                }

                // A null ex passes this check, and its entry is written with empty fields.
                if (ex != null)
                    if (ex.Message.Trim().ToUpper().Contains("THREAD WAS BEING ABORTED."))
                        return;

                string sPath = Path.GetDirectoryName(GetAppSettingsValue("ERRORLOG"));
                sPath = sPath + "\\" + GetDateTime().ToString("yyyyMM") + "\\" + GetDateTime().ToString("dd");

                if (!string.IsNullOrEmpty(SubModule.Trim()))
                    sPath = sPath + "\\" + SubModule;

                if (!Directory.Exists(sPath))
                    Directory.CreateDirectory(sPath);

                // Passing LogMode.Excep rather than logMode puts every exception entry of a folder
                // into the same Excep-named files.
                sPath =
                    sPath + "\\" + GetCurrentFileName(sPath, FileName, LogMode.Excep.ToString(), 0);

                // Source, TargetSite and StackTrace are null for an exception that was never
                // thrown; they are written empty.
                string msg = "Message:" + ex?.Message.Trim() + ",Source:" + ex?.Source?.Trim() +
                             ",Method:" + ex?.TargetSite?.Name.Trim() + ",Trace:" +
                             ex?.StackTrace?.Trim();

                // Time-taken is fixed at "0" because this overload receives no duration.
                LogFile(sPath, SubModule, logMode.ToString(), msg, "0");
                if (isDbLog)
                    saveToDatabaseOrQueue(SubModule, logMode.ToString(), statusCode, msg);
            }
            catch
            {
                //protect this module from failing
            }
        }

        /// <summary>
        /// This function was added to log the exceptions as per the method to which 
        /// this was passed. 
        /// </summary>
        public static void Write(string SubModule, string FileName, LogMode logMode, Exception ex, string methodName)
        {
            // Same mode table as the plain exception overload: Excep and DBError keep FileName,
            // and the flags start out as a non-database entry with priority "2".
            bool isDbLog = false;
            string statusCode = "2";
            try
            {
                switch (logMode)
                {
                    case LogMode.Info:
                    case LogMode.Debug:
                    case LogMode.Audit:
                        if (clGeneral.getCongigVal("DISABLELOG") == "Y")
                            return;
                        break;
                    case LogMode.Error:
                    case LogMode.IOError:
                        isDbLog = true;
                        FileName = string.Empty;
                        break;
                    case LogMode.Excep:
                    case LogMode.DBError:
                        isDbLog = true;
                        statusCode = "1";
                        break;
                    default:
                        FileName = string.Empty;
                        break;
                }

                if (ex != null)
                    if (ex.Message.Trim().ToUpper().Contains("THREAD WAS BEING ABORTED."))
                        return;

                string sPath = Path.GetDirectoryName(GetAppSettingsValue("ERRORLOG"));
                sPath = sPath + "\\" + GetDateTime().ToString("yyyyMM") + "\\" + GetDateTime().ToString("dd");

                if (!string.IsNullOrEmpty(SubModule.Trim()))
                    sPath = sPath + "\\" + SubModule;

                if (!Directory.Exists(sPath))
                    Directory.CreateDirectory(sPath);

                sPath =
                    sPath + "\\" + GetCurrentFileName(sPath, FileName, LogMode.Excep.ToString(), 0);

                // With methodName "SaveOrder" and message "Timeout expired", this begins
                // "SaveOrder::Message:Timeout expired,Source:". LogFile later turns its spaces
                // into '+', but the database or queue copy keeps them.
                string msg = methodName + "::Message:" + ex?.Message.Trim() + ",Source:" + ex?.Source?.Trim() +
                             ",Method:" + ex?.TargetSite?.Name.Trim() + ",Trace:" +
                             ex?.StackTrace?.Trim();

                LogFile(sPath, SubModule, logMode.ToString(), msg, "0");
                if (isDbLog)
                    saveToDatabaseOrQueue(SubModule, logMode.ToString(), statusCode, msg);
            }
            catch
            {
                //protect this module from failing
            }
        }


        /// <summary>
        /// Exception overload with a duration. Unlike the two overloads above it, Excep and DBError
        /// drop FileName here, so every error mode goes to files named Excep.txt or Excep_n.txt.
        /// </summary>
        public static void Write(string SubModule, string FileName, LogMode logMode, Exception ex, int iTimetaken)
        {
            bool isDbLog = false;
            string statusCode = "2";
            try
            {
                switch (logMode)
                {
                    case LogMode.Info:
                    case LogMode.Debug:
                    case LogMode.Audit:
                        if (clGeneral.getCongigVal("DISABLELOG") == "Y")
                            return;
                        break;
                    case LogMode.Error:
                    case LogMode.IOError:
                        isDbLog = true;
                        FileName = string.Empty;
                        break;
                    case LogMode.Excep:
                    case LogMode.DBError:
                        isDbLog = true;
                        FileName = string.Empty;
                        statusCode = "1";
                        break;
                    default:
                        FileName = string.Empty;
                        break;
                }

                if (ex != null)
                    if (ex.Message.Trim().ToUpper().Contains("THREAD WAS BEING ABORTED."))
                        return;

                string sPath = Path.GetDirectoryName(GetAppSettingsValue("ERRORLOG"));
                sPath = sPath + "\\" + GetDateTime().ToString("yyyyMM") + "\\" + GetDateTime().ToString("dd");

                if (!string.IsNullOrEmpty(SubModule.Trim()))
                    sPath = sPath + "\\" + SubModule;

                if (!Directory.Exists(sPath))
                    Directory.CreateDirectory(sPath);

                sPath =
                    sPath + "\\" + GetCurrentFileName(sPath, FileName, LogMode.Excep.ToString(), 0);

                string msg = "Message:" + ex?.Message.Trim() + ",Source:" + ex?.Source?.Trim() +
                             ",Method:" + ex?.TargetSite?.Name.Trim() + ",Trace:" +
                             ex?.StackTrace?.Trim();

                // The duration becomes the last field of the file line; the database or queue copy
                // does not carry it.
                LogFile(sPath, SubModule, logMode.ToString(), msg, iTimetaken.ToString());
                if (isDbLog)
                    saveToDatabaseOrQueue(SubModule, logMode.ToString(), statusCode, msg);
            }
            catch
            {
                //protect this module from failing
            }
        }


        /// <summary>
        /// This function was added to log the exceptions as per the method to which 
        /// this was passed. 
        /// </summary>
        public static void Write(string SubModule, string FileName, LogMode logMode, Exception ex, int iTimetaken, string methodName)
        {
            // Combines the methodName prefix with a duration. Its mode table matches the duration
            // overloads, so all four error modes drop FileName.
            bool isDbLog = false;
            string statusCode = "2";
            try
            {
                switch (logMode)
                {
                    case LogMode.Info:
                    case LogMode.Debug:
                    case LogMode.Audit:
                        if (clGeneral.getCongigVal("DISABLELOG") == "Y")
                            return;
                        break;
                    case LogMode.Error:
                    case LogMode.IOError:
                        isDbLog = true;
                        FileName = string.Empty;
                        break;
                    case LogMode.Excep:
                    case LogMode.DBError:
                        isDbLog = true;
                        FileName = string.Empty;
                        statusCode = "1";
                        break;
                    default:
                        FileName = string.Empty;
                        break;
                }

                if (ex != null)
                    if (ex.Message.Trim().ToUpper().Contains("THREAD WAS BEING ABORTED."))
                        return;

                string sPath = Path.GetDirectoryName(GetAppSettingsValue("ERRORLOG"));
                sPath = sPath + "\\" + GetDateTime().ToString("yyyyMM") + "\\" + GetDateTime().ToString("dd");

                if (!string.IsNullOrEmpty(SubModule.Trim()))
                    sPath = sPath + "\\" + SubModule;

                if (!Directory.Exists(sPath))
                    Directory.CreateDirectory(sPath);

                sPath =
                    sPath + "\\" + GetCurrentFileName(sPath, FileName, LogMode.Excep.ToString(), 0);

                string msg = methodName + "::Message:" + ex?.Message.Trim() + ",Source:" + ex?.Source?.Trim() +
                             ",Method:" + ex?.TargetSite?.Name.Trim() + ",Trace:" +
                             ex?.StackTrace?.Trim();

                LogFile(sPath, SubModule, logMode.ToString(), msg, iTimetaken.ToString());
                if (isDbLog)
                    saveToDatabaseOrQueue(SubModule, logMode.ToString(), statusCode, msg);
            }
            catch
            {
                //protect this module from failing
            }
        }
        /// <summary>
        /// Exception overload that takes request details from the caller. Those details reach only
        /// the file line, not the database or queue copy.
        /// </summary>
        public static void Write(string SubModule, string FileName, LogMode logMode, Exception ex, int iTimetaken,
            string uriStream, string uriQuery, string uriPort, string userAgent)
        {
            bool isDbLog = false;
            string statusCode = "2";
            try
            {
                switch (logMode)
                {
                    case LogMode.Info:
                    case LogMode.Debug:
                    case LogMode.Audit:
                        if (clGeneral.getCongigVal("DISABLELOG") == "Y")
                            return;
                        break;
                    case LogMode.Error:
                    case LogMode.IOError:
                        isDbLog = true;
                        FileName = string.Empty;
                        break;
                    case LogMode.Excep:
                    case LogMode.DBError:
                        isDbLog = true;
                        FileName = string.Empty;
                        statusCode = "1";
                        break;
                    default:
                        FileName = string.Empty;
                        break;
                }

                if (ex != null)
                    if (ex.Message.Trim().ToUpper().Contains("THREAD WAS BEING ABORTED."))
                        return;

                string sPath = Path.GetDirectoryName(GetAppSettingsValue("ERRORLOG"));
                sPath = sPath + "\\" + GetDateTime().ToString("yyyyMM") + "\\" + GetDateTime().ToString("dd");

                if (!string.IsNullOrEmpty(SubModule.Trim()))
                    sPath = sPath + "\\" + SubModule;

                if (!Directory.Exists(sPath))
                    Directory.CreateDirectory(sPath);

                sPath =
                    sPath + "\\" + GetCurrentFileName(sPath, FileName, LogMode.Excep.ToString(), 0);

                string msg = "Message:" + ex?.Message.Trim() + ",Source:" + ex?.Source?.Trim() +
                             ",Method:" + ex?.TargetSite?.Name.Trim() + ",Trace:" +
                             ex?.StackTrace?.Trim();

                LogFile(sPath, SubModule, logMode.ToString(), msg, iTimetaken.ToString(), uriStream, uriQuery, uriPort, userAgent);

                if (isDbLog)
                    saveToDatabaseOrQueue(SubModule, logMode.ToString(), statusCode, msg);
            }
            catch
            {
                //protect this module from failing
            }
        }

        /// <summary>
        /// This function was added to log the exceptions as per the method to which 
        /// this was passed. 
        /// </summary>
        public static void Write(string SubModule, string FileName, LogMode logMode, Exception ex, int iTimetaken, 
            string uriStream, string uriQuery, string uriPort, string userAgent, string methodName)
        {
            // The fullest exception overload: methodName prefix, duration and caller-supplied URI
            // fields, with the same mode table as the other duration overloads.
            bool isDbLog = false;
            string statusCode = "2";
            try
            {
                switch (logMode)
                {
                    case LogMode.Info:
                    case LogMode.Debug:
                    case LogMode.Audit:
                        if (clGeneral.getCongigVal("DISABLELOG") == "Y")
                            return;
                        break;
                    case LogMode.Error:
                    case LogMode.IOError:
                        isDbLog = true;
                        FileName = string.Empty;
                        break;
                    case LogMode.Excep:
                    case LogMode.DBError:
                        isDbLog = true;
                        FileName = string.Empty;
                        statusCode = "1";
                        break;
                    default:
                        FileName = string.Empty;
                        break;
                }

                if (ex != null)
                    if (ex.Message.Trim().ToUpper().Contains("THREAD WAS BEING ABORTED."))
                        return;

                string sPath = Path.GetDirectoryName(GetAppSettingsValue("ERRORLOG"));
                sPath = sPath + "\\" + GetDateTime().ToString("yyyyMM") + "\\" + GetDateTime().ToString("dd");

                if (!string.IsNullOrEmpty(SubModule.Trim()))
                    sPath = sPath + "\\" + SubModule;

                if (!Directory.Exists(sPath))
                    Directory.CreateDirectory(sPath);

                sPath =
                    sPath + "\\" + GetCurrentFileName(sPath, FileName, LogMode.Excep.ToString(), 0);

                string msg = methodName + "::Message:" + ex?.Message.Trim() + ",Source:" + ex?.Source?.Trim() +
                             ",Method:" + ex?.TargetSite?.Name.Trim() + ",Trace:" +
                             ex?.StackTrace?.Trim();

                // The methodName prefix reaches both the file line and the database or queue copy,
                // because both use msg.
                LogFile(sPath, SubModule, logMode.ToString(), msg, iTimetaken.ToString(), uriStream, uriQuery, uriPort, userAgent);

                if (isDbLog)
                    saveToDatabaseOrQueue(SubModule, logMode.ToString(), statusCode, msg);
            }
            catch
            {
                //protect this module from failing
            }
        }

        /// <summary>
        /// Finds the file to append to by probing names in order. Counter 0 gives Name_Mode.txt, or
        /// Mode.txt when FileName is empty, and counter n gives Name_Mode_n.txt or Mode_n.txt.
        /// Example: if Error.txt is 2 MiB and Error_1.txt is 300 KiB, the calls go 0 then 1 and
        /// return "Error_1.txt".
        /// </summary>
        private static string GetCurrentFileName(string FilePath, string FileName, string LogMode, int Counter)
        {
            string sFilePath = string.Empty;

            if (!string.IsNullOrEmpty(FileName))
            {
                if (Counter == 0)
                    sFilePath = FilePath + "\\"
                                + FileName + "_"
                                + LogMode + ".txt";
                else
                    sFilePath = FilePath + "\\"
                                + FileName
                                + "_" + LogMode + "_" + Counter.ToString() + ".txt";
            }
            else
            {
                if (Counter == 0)
                    sFilePath = FilePath + "\\"
                                + LogMode + ".txt";
                else
                    sFilePath = FilePath + "\\"
                                + LogMode + "_" + Counter.ToString() + ".txt";
            }

            if (File.Exists(sFilePath))
            {
                FileInfo objFInfo = new FileInfo(sFilePath);
                // The test is strictly greater than 1048576 bytes (1 MiB), so a file of exactly
                // that size is still used. A file is only skipped after an append has taken it
                // past the limit.
                if (objFInfo.Length > 1048576)
                    sFilePath = GetCurrentFileName(FilePath, FileName, LogMode, Counter + 1);
                objFInfo = null;

            }
            // Only the file name is returned; each caller joins it with the folder again.
            return Path.GetFileName(sFilePath);
        }

        /// <summary>
        /// Local server time, used only for the folder names; the line timestamps and the header
        /// date call DateTime.Now directly.
        /// </summary>
        private static DateTime GetDateTime()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// Returns the trimmed setting, or an empty string when the key is absent or reading
        /// configuration fails, so callers never get null.
        /// </summary>
        private static string GetAppSettingsValue(string sName)
        {
            try
            {
                if (System.Configuration.ConfigurationManager.AppSettings[sName] != null)
                    return System.Configuration.ConfigurationManager.AppSettings[sName].Trim();
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Appends one space-separated line laid out like a W3C extended log entry, taking the URI
        /// stem, query and user agent from the current request. Spaces in the method, mode, message
        /// and user agent become '+' so each value stays one field, and an empty value is written
        /// as "-".
        /// </summary>
        private static void LogFile(string filePath, string sMethod, string logMode, string message, string timetaken)
        {
            FileInfo objFInfo = null;
            System.Text.StringBuilder sbLog = new System.Text.StringBuilder();
            string uriStream = string.Empty;
            string uriQuery = string.Empty;
            string uriPort = string.Empty;
            string userAgent = string.Empty;
            // The header check and the append happen under one lock, so two threads in this
            // process cannot both see an empty file and each write headers.
            lock (FileLock)
            {
                try
                {
                    // A new or zero-length file gets the #Version, #Date and #Fields block before
                    // its first line.
                    if (File.Exists(filePath))
                    {
                        objFInfo = new FileInfo(filePath);
                        if (objFInfo.Length == 0)
                            addHeaders(filePath);
                    }
                    else
                    {
                        addHeaders(filePath);
                    }

                    sbLog.Append(DateTime.Now.ToString("yyyy-MM-dd HH':'mm':'ss") + " ");

                    sbLog.Append(getServerIPAddress() + " ");

                    // sMethod holds the SubModule passed to Write.
                    sbLog.Append((sMethod != "") ? sMethod.Replace(' ', '+') + " " : "- ");

                    //Append 4 entries for logging URI and query string and Agent
                    getURLInfo(ref uriStream, ref uriQuery, ref uriPort, ref userAgent);

                    // getURLInfo leaves these empty when there is no current request, so they fall
                    // back to "-".
                    sbLog.Append((uriStream != "") ? uriStream + " " : "- ");

                    sbLog.Append((uriQuery != "") ? uriQuery + " " : "- ");

                    // In this overload the port field is always 80.
                    sbLog.Append("80 ");

                    sbLog.Append((logMode != "") ? logMode.Replace(' ', '+') + " " : "- ");

                    //Append Client's IP Address
                    sbLog.Append(GetClientIP());
                    sbLog.Append(!string.IsNullOrEmpty(userAgent) ? userAgent.Replace(' ', '+') + " " : "- ");

                    //Status 200 = 'success'
                    sbLog.Append("200 ");
                    //Substatus
                    sbLog.Append("- ");

                    sbLog.Append((message != "") ? message.Replace(' ', '+') + " " : "- ");

                    // Example: timetaken "350" ends the line with 350; an empty value gives 0.
                    sbLog.Append((timetaken != "") ? timetaken : "0");
                
                    // The file is opened for each line; FileLock keeps writers in this process from
                    // colliding.
                    StreamWriter sw = File.AppendText(filePath);
                    sw.WriteLine(sbLog.ToString());
                    sw.Close();
                    sw = null;

                }
                catch { }
                finally { objFInfo = null; }
            }

        }
        /// <summary>
        /// Same layout as the other LogFile, but the URI stem, query, port and user agent come from
        /// the parameters. An empty port is written as ":" rather than "-".
        /// </summary>
        private static void LogFile(string filePath, string sMethod, string logMode, string message, string timetaken,
            string uriStream, string uriQuery, string uriPort, string userAgent)
        {
            FileInfo objFInfo = null;
            System.Text.StringBuilder sbLog = new System.Text.StringBuilder();
            lock (FileLock)
            {
                try
                {
                    if (File.Exists(filePath))
                    {
                        objFInfo = new FileInfo(filePath);
                        if (objFInfo.Length == 0)
                            addHeaders(filePath);
                    }
                    else
                    {
                        addHeaders(filePath);
                    }

                    sbLog.Append(DateTime.Now.ToString("yyyy-MM-dd HH':'mm':'ss") + " ");

                    sbLog.Append(getServerIPAddress() + " ");

                    sbLog.Append((sMethod != "") ? sMethod.Replace(' ', '+') + " " : "- ");

                    sbLog.Append((uriStream != "") ? uriStream + " " : "- ");

                    sbLog.Append((uriQuery != "") ? uriQuery + " " : "- ");

                    sbLog.Append((uriPort != "") ? uriPort + " " : ": ");

                    sbLog.Append((logMode != "") ? logMode.Replace(' ', '+') + " " : "- ");

                    //Append Client's IP Address
                    sbLog.Append(GetClientIP());

                    sbLog.Append(!string.IsNullOrEmpty(userAgent) ? userAgent.Replace(' ', '+') + " " : "- ");

                    //Status 200 = 'success'
                    sbLog.Append("200 ");
                    //Substatus
                    sbLog.Append("- ");

                    sbLog.Append((message != "") ? message.Replace(' ', '+') + " " : "- ");

                    sbLog.Append((timetaken != "") ? timetaken : "0");
                    StreamWriter sw = File.AppendText(filePath);
                    sw.WriteLine(sbLog.ToString());
                    sw.Close();
                    sw = null;
                }
                catch { }
                finally { objFInfo = null; }
            }

        }

        /// <summary>
        /// Prefers the X-Forwarded-For header, which may hold a comma-separated list (its spaces
        /// become '+'), and falls back to the direct peer address. The result includes its
        /// trailing separator space.
        /// </summary>
        internal static string GetClientIP()
        {
            string sIP = string.Empty;
            try
            {
                // With no current request, HttpContext.Current is null, the property access throws
                // and "- " is returned.
                if (HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"] != null)
                {
                    sIP = HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"].ToString().Replace(' ', '+');
                }
                else if (HttpContext.Current.Request.UserHostAddress.Length != 0)
                {
                    sIP = HttpContext.Current.Request.UserHostAddress;
                }
                return (sIP != "") ? sIP + " " : "- ";
            }
            catch { return "- "; }
        }

        /// <summary>
        /// Writes the three # directive lines. AppendLine followed by WriteLine leaves a blank line
        /// after them. Failures are swallowed, so the entry line is still attempted.
        /// </summary>
        private static void addHeaders(string sFilePath)
        {
            try
            {
                System.Text.StringBuilder strHeaders = new System.Text.StringBuilder();
                strHeaders.AppendLine("#Version: 1.0");
                strHeaders.AppendLine("#Date: " + DateTime.Now.ToString("yyyy-MM-dd HH':'mm':'ss"));
                strHeaders.AppendLine("#Fields: date time s-ip cs-method cs-uri-stem cs-uri-query s-port cs-username c-ip cs(User-Agent) sc-status sc-substatus sc-win32-status time-taken");

                StreamWriter sw = File.AppendText(sFilePath);
                sw.WriteLine(strHeaders.ToString());
                sw.Close();
                sw = null;
            }
            catch { }
        }

        /// <summary>
        /// Resolves the host's addresses again for every logged line. Any lookup failure or an
        /// empty address list gives "-".
        /// </summary>
        private static string getServerIPAddress()
        {
            try
            {
                // This is the first address that DNS resolves for the host, which may be an IPv6
                // address.
                System.Net.IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
                System.Net.IPAddress address = host.AddressList[0];
                return (address.ToString() != "") ? address.ToString() : "-";
            }
            catch
            {
                return "-";
            }
        }

        /// <summary>
        /// Fills the path-only stem, the query with its leading '?', and the user agent from the
        /// current request. uriPort is never set here, and any failure leaves the values as they
        /// came in.
        /// </summary>
        private static void getURLInfo(ref string uriStream, ref string uriQuery, ref string uriPort, ref string userAgent)
        {
            try
            {
                uriStream = HttpContext.Current.Request.Url.AbsolutePath;
                uriQuery = HttpContext.Current.Request.Url.Query;
                userAgent = HttpContext.Current.Request.UserAgent;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Routes an error entry by LOGING_MODE: "D" saves it through clDatabase, and any other
        /// value pushes a pipe-joined string to clQueue. Example: method "Orders", mode "Error",
        /// priority "2" and desc "x" become "&lt;now&gt;|Orders|Error|2|x". Failures are rethrown
        /// with a SAVEINDATABSE: prefix, and each Write caller swallows them after the file line is
        /// written.
        /// </summary>
        private static void saveToDatabaseOrQueue(string method, string logmode, string priority, string desc)
        {
            try
            {
                if (clGeneral.getCongigVal("LOGING_MODE") == "D")
                    new clDatabase().saveinDatabase(DateTime.Now, method, logmode, priority, desc);
                else //Q
                    new clQueue().MSMQPush(string.Format("{0}|{1}|{2}|{3}|{4}", DateTime.Now, method, logmode, priority, desc));
            }
            catch (Exception ex)
            {
                throw new Exception("SAVEINDATABSE:" + ex.Message);
            }
        }
        /// <summary>
        /// Joins the parts with single spaces and trims the result before routing it through the
        /// string overload. A null list throws and is swallowed.
        /// </summary>
        public static void Write(string SubModule, string FileName, LogMode logMode, List<string> Message)
        {
            try
            {
                Write(SubModule, FileName, logMode, string.Join(" ", Message.ToArray()).Trim());
            }
            catch
            {
                //protect this module from failing
            }
        }

        /// <summary>
        /// Entry point for plain messages without a duration. NONE and any unmatched value,
        /// including a missing setting, return from inside the switch, so the code after it runs
        /// only for NLOG and LOG4NET.
        /// </summary>
        public static void Write(string SubModule, string FileName, LogMode logMode, string Message)
        {
            try
            {
                ILog Log = null;
                // Case and surrounding spaces do not matter: "log4net " selects LogForNet.
                switch (GetAppSettingsValue("ERRORLOG_TYPE").ToUpper().Trim())
                {
                    case "NLOG":
                        Log = new NLoger();
                        break;
                    case "LOG4NET":
                        Log = new LogForNet();
                        break;
                    case "NONE":
                        WritePlainTextLog(SubModule, FileName, logMode, Message.Trim());
                        return;
                    default:
                        WriteW3CLog(SubModule, FileName, logMode, Message.Trim());
                        return;
                }

                // The NLOG and LOG4NET paths skip the DISABLELOG check and the per-mode FileName
                // rules, and never reach the database or queue.
                string sMessage = Message.Trim();
                if (sMessage.Trim().ToUpper().Contains("THREAD WAS BEING ABORTED."))
                    return;

                string sPath = Path.GetDirectoryName(GetAppSettingsValue("ERRORLOG"));
                sPath = sPath + "\\" + GetDateTime().ToString("yyyyMM") + "\\" + GetDateTime().ToString("dd");

                if (!string.IsNullOrEmpty(SubModule.Trim()))
                    sPath = sPath + "\\" + SubModule;

                if (!Directory.Exists(sPath))
                    Directory.CreateDirectory(sPath);

                // The mode is prefixed to the name: Error and "orders" give "Error_orders", and an
                // empty FileName gives "Error_".
                FileName = logMode.ToString() + "_" + FileName;

                // Only the folder and the prefixed name are passed on, so file naming and rollover
                // after this point are left to the ILog implementation.
                Log.WriteLog(sPath, FileName, sMessage);

            }
            catch
            {
                //protect this module from failing
            }
        }

        /// <summary>
        /// Writes "timestamp message" lines with no header. Unlike WriteW3CLog, it honours neither
        /// DISABLELOG nor the FileName clearing by mode.
        /// </summary>
        private static void WritePlainTextLog(string SubModule, string FileName, LogMode logMode, string Message)
        {
            try
            {
                string sMessage = Message.Trim();
                if (sMessage.Trim().ToUpper().Contains("THREAD WAS BEING ABORTED."))
                    return;

                string sPath = Path.GetDirectoryName(GetAppSettingsValue("ERRORLOG"));
                sPath = sPath + "\\" + GetDateTime().ToString("yyyyMM") + "\\" + GetDateTime().ToString("dd");

                if (!string.IsNullOrEmpty(SubModule.Trim()))
                    sPath = sPath + "\\" + SubModule;

                if (!Directory.Exists(sPath))
                    Directory.CreateDirectory(sPath);

                // Uses the same 1 MiB rollover naming as the W3C writer, but keeps the caller's
                // FileName for every mode.
                string sPathFile =
                    sPath + "\\" + GetCurrentFileName(sPath, FileName, logMode.ToString(), 0);

                lock (FileLock)
                {
                    try
                    {
                        StreamWriter sw = File.AppendText(sPathFile);
                        sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + Message);
                        sw.Close();
                        sw = null;

                    }
                    catch (Exception ex)
                    {
                        // Append failures are printed to the console rather than rethrown.
                        Console.WriteLine(ex.Message);
                    }
                }


            }
            catch
            {
                //protect this module from failing
            }
        }

        /// <summary>
        /// Accumulates text for the current request in HttpContext.Items, joining each new piece
        /// with one space. Outside a request the access throws and the call does nothing.
        /// </summary>
        public static void AppendToContext(string sData)
        {
            try
            {
                if (HttpContext.Current.Items["ELLERIX-LOG-CONTEXT"] == null)
                {
                    HttpContext.Current.Items.Add("ELLERIX-LOG-CONTEXT", sData);
                }
                else
                {
                    HttpContext.Current.Items["ELLERIX-LOG-CONTEXT"] =
                        HttpContext.Current.Items["ELLERIX-LOG-CONTEXT"] + " " + sData;
                }
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Writes the accumulated text through the four-argument string Write with LogMode.Context,
        /// or an empty message if nothing was added. With the default W3C writer, Context drops
        /// FileName, so these entries go to Context.txt files. The text stays in Items, so a second
        /// call in the same request writes it again.
        /// </summary>
        public static void WriteContext(string SubModule, string FileName)
        {
            try
            {
                LogData.Write(SubModule, FileName, LogMode.Context,
                    (HttpContext.Current.Items["ELLERIX-LOG-CONTEXT"] != null ? HttpContext.Current.Items["ELLERIX-LOG-CONTEXT"].ToString() : ""));

            }
            catch (Exception)
            {

            }
        }
    }
}
