/*
 * Reads one appSettings value, returning an empty string instead of null when the key is missing.
 */
using System.Configuration;


namespace ELLERIX
{
    public class clGeneral
    {
        public static string getCongigVal(string keyValue)
        {
            string strConfigVal = ConfigurationManager.AppSettings[keyValue] ?? "";
            return strConfigVal;

        }

    }
}
