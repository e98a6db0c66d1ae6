using System;
using System.IO;
using System.Linq;
using ELLERIX.SqlWrapper;
using Xunit;

namespace ELLERIX.Tests
{
    /// <summary>
    /// The alert mail RunProc sends on DB_CONNECTIVITY_FAILURE, to the SMTP server the test command
    /// starts on 127.0.0.1:2525 (the config's mailSettings), which keeps each mail under
    /// /tmp/ellerix-tests/mail/new.
    /// </summary>
    public class AlertMailTests
    {
        private const string Mailbox = "/tmp/ellerix-tests/mail/new";

        /// <summary>Runs the procedure on the key, which must throw, and returns the mails it sent.</summary>
        private static string[] MailsFrom(string key, string procName)
        {
            string[] before = Directory.Exists(Mailbox) ? Directory.GetFiles(Mailbox) : new string[0];
            using (DBFactory db = new DBFactory(key))
                Assert.ThrowsAny<Exception>(() => db.RunProc(procName));
            return Directory.Exists(Mailbox) ? Directory.GetFiles(Mailbox).Except(before).Select(File.ReadAllText).ToArray() : new string[0];
        }

        [Theory]
        [InlineData("MSSQL_DOWN")]
        [InlineData("ORACLECLIENT")]
        public void AConnectivityFailureMailsAnAlert(string key)
        {
            string mail = MailsFrom(key, "P_IO").Single();
            Assert.Contains("From: db@example.com", mail);
            Assert.Contains("To: ops@example.com", mail);
            Assert.Contains("Subject: Database alert", mail);
            Assert.Contains(" with key " + key + " ", mail);
            Assert.Contains("DB_CONNECTIVITY_FAILURE::", mail);
        }

        [Fact]
        public void NoMailWithoutTheSettingsOrForAnErrorOfTheProcedure()
        {
            using (Settings.App("EMAIL_TO", ""))
                Assert.Empty(MailsFrom("MSSQL_DOWN", "P_IO"));
            using (Settings.App("EMAIL_CREDENTIALS", "127.0.0.1|alerts"))
                Assert.Empty(MailsFrom("MSSQL_DOWN", "P_IO"));
            Assert.Empty(MailsFrom("MYSQL", "P_FAIL"));
        }
    }
}
