namespace ELLERIX.Logger
{
    ///<summary>
    ///Name        : ILog
    ///Description : This interface provides methods to log into file the log messages.
    ///</summary>
    internal interface ILog
    {
        /// <summary>
        /// FilePath is the day or submodule folder, and FileName is already prefixed with the log
        /// mode by the caller.
        /// </summary>
        void WriteLog(string FilePath, string FileName, string Message);

    } //Interface closed
}
