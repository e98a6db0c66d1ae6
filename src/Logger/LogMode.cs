/*
 * Categories that decide where and how LogData files an entry.
 */
namespace ELLERIX.Logger
{
    public enum LogMode
    {
        Info = 0,
        Error = 1,
        Debug = 2,
        Audit = 3,
        Excep = 4,
        DBError = 5,
        IOError = 6,
        Context = 7
    }
}
