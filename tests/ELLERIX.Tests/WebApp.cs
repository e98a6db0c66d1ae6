using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using ELLERIX.Logger;
using ELLERIX.SqlWrapper;

namespace ELLERIX.Tests
{
    /// <summary>
    /// The library as a web application calls it: a site folder with the test configuration as its
    /// web.config and the test assemblies in its bin folder, hosted as the web application /app by
    /// System.Web's ApplicationHost.
    /// </summary>
    public class WebApp : MarshalByRefObject
    {
        public static WebApp Start()
        {
            string site = Path.Combine(Path.GetTempPath(), "ellerix-tests", "site");
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            File.Copy(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, Path.Combine(site, "web.config"), true);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                File.Copy(file, Path.Combine(site, "bin", Path.GetFileName(file)), true);
            return (WebApp)ApplicationHost.CreateApplicationHost(typeof(WebApp), "/app", site);
        }

        /// <summary>A request as the web server hands it on, with a user agent and a proxy's header.</summary>
        private class Request : SimpleWorkerRequest
        {
            public Request() : base("page.aspx", "id=7", TextWriter.Null) { }
            public override string GetKnownRequestHeader(int index)
            {
                return index == HeaderUserAgent ? "Browser/2.0 (X11)" : base.GetKnownRequestHeader(index);
            }
            public override string[][] GetUnknownRequestHeaders()
            {
                return new[] { new[] { "X-Forwarded-For", "198.51.100.7" } };
            }
        }

        public string DefaultDatabase()
        {
            using (DBFactory db = new DBFactory())
                return DBFactory.getDefaultConnectionKey() + " " + db.Database + " " + db.GetDataTable("SELECT 1 AS ONE").Rows[0]["ONE"];
        }

        public void LogInARequest(string sub)
        {
            HttpContext.Current = new HttpContext(new Request());
            LogData.Write(sub, "Orders", LogMode.Info, "in a request");
            LogData.AppendToContext("step one");
            LogData.AppendToContext("step two");
            LogData.WriteContext(sub, "Orders");
        }
    }
}
