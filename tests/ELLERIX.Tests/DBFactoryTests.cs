/*
 * xUnit tests that drive DBFactory through each engine key: the theories take their key from
 * Engines through MemberData, and the facts use the MYSQL, MYSQL_BAD, DB2 and ORACLECLIENT keys
 * directly. The tests cover every RunProc form with in, out and inout parameters, SQL text with
 * bulk copy, connection checks, and DBFactory's rules for parameter names, sizes and keys. Each
 * test opens its own DBFactory in a using block, so no connection or parameter list is shared
 * between tests.
 */
using System;
using System.Data;
using System.Linq;
using ELLERIX.SqlWrapper;
using Xunit;

namespace ELLERIX.Tests
{
    /// <summary>
    /// DBFactory's jobs on each engine that runs here: MYSQL (MariaDB), DB2 and ODP (stand-ins on
    /// MariaDB), MSSQL (Mono's SqlClient on the TDS stand-in). P_IO(A, out B = 2A, inout C += A)
    /// returns the result sets (A, 'first') and ('second').
    /// </summary>
    public class DBFactoryTests
    {
        /// <summary>
        /// Each inner array is the argument list for one theory run, so every MemberData theory
        /// runs four times: MYSQL, DB2, ODP and MSSQL.
        /// </summary>
        public static readonly object[][] Engines = { new object[] { "MYSQL" }, new object[] { "DB2" }, new object[] { "ODP" }, new object[] { "MSSQL" } };

        /// <summary>
        /// ClearParams runs first because the same DBFactory is reused for several calls. The order
        /// A, B, C sets the positions that AssertOut reads, where position 1 is B.
        /// </summary>
        private static void AddParams(DBFactory db, int a, int c)
        {
            db.ClearParams();
            db.AddInParam("A", SqlType.Int, a);
            db.AddOutParam("B", SqlType.Int, 0);
            db.AddInOutParam("C", SqlType.Int, 0, c);
        }

        /// <summary>
        /// Reads the output back by name and by zero-based position. Both lookups must agree, so
        /// positions follow the order in which the parameters were added.
        /// </summary>
        private static void AssertOut(DBFactory db, int b, int c)
        {
            Assert.Equal(b, Convert.ToInt32(db.GetOutValue("B")));
            Assert.Equal(c, Convert.ToInt32(db.GetOutValue("C")));
            Assert.Equal(b, Convert.ToInt32(db.GetOutValue(1)));
        }

        [Theory, MemberData(nameof(Engines))]
        public void StoredProcedureByEachRunProcForm(string key)
        {
            using (DBFactory db = new DBFactory(key))
            {
                // A = 3 and C = 10 give B = 2 × 3 = 6 and C = 10 + 3 = 13.
                AddParams(db, 3, 10);
                db.RunProc("P_IO");
                AssertOut(db, 6, 13);

                AddParams(db, 4, 1);
                object scalar;
                // The scalar form gives the first column of the first row of the first result set,
                // which is A, so 4. The outputs are B = 8 and C = 1 + 4 = 5.
                db.RunProc("P_IO", out scalar);
                Assert.Equal(4, Convert.ToInt32(scalar));
                AssertOut(db, 8, 5);

                AddParams(db, 5, 0);
                DataTable table;
                // The table form keeps only the first result set, whose TAG is 'first'. The
                // outputs are B = 10 and C = 0 + 5 = 5.
                db.RunProc("P_IO", out table);
                Assert.Equal("first", table.Rows[0]["TAG"]);
                AssertOut(db, 10, 5);

                AddParams(db, 6, 6);
                DataSet set;
                // Passing 2 loads both result sets into the DataSet. The outputs are B = 12 and C
                // = 6 + 6 = 12.
                db.RunProc("P_IO", out set, 2);
                Assert.Equal(2, set.Tables.Count);
                Assert.Equal("second", set.Tables[1].Rows[0]["TAG"]);
                AssertOut(db, 12, 12);

                AddParams(db, 7, 0);
                IDataReader reader;
                // Only the reader's first row is checked, and A comes back as 7. The reader is
                // closed before the DBFactory is disposed.
                db.RunProc("P_IO", out reader, 2);
                Assert.True(reader.Read());
                Assert.Equal(7, Convert.ToInt32(reader["A"]));
                reader.Close();
            }
        }

        [Theory, MemberData(nameof(Engines))]
        public void SqlTextAndBulkCopy(string key)
        {
            // The key plus 8 hex digits of a new Guid gives a name that no other run or engine
            // shares. NAME is the only filter used below, so rows left in ITEMS by other runs are
            // ignored.
            string name = key + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (DBFactory db = new DBFactory(key))
            {
                // ExecuteSQL returns the number of affected rows, here 1.
                Assert.Equal(1, db.ExecuteSQL("INSERT INTO ITEMS (ID, NAME) VALUES (1, '" + name + "')"));

                DataTable rows = new DataTable();
                rows.Columns.Add("ID", typeof(int));
                rows.Columns.Add("NAME", typeof(string));
                rows.Rows.Add(2, name);
                rows.Rows.Add(3, name);
                db.BulkCopy("ITEMS", rows);

                DataTable table = db.GetDataTable("SELECT ID FROM ITEMS WHERE NAME = '" + name + "' ORDER BY ID");
                // ORDER BY ID makes the comparison of the sequence exact: the single insert plus
                // the two bulk-copied rows.
                Assert.Equal(new[] { 1, 2, 3 }, table.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["ID"])));

                DataSet set = db.GetDataSet("SELECT COUNT(*) AS N FROM ITEMS WHERE NAME = '" + name + "'");
                Assert.Equal(3, Convert.ToInt32(set.Tables[0].Rows[0]["N"]));
            }
        }

        [Theory, MemberData(nameof(Engines))]
        public void IsValidConnectionOnAGoodConnection(string key)
        {
            using (DBFactory db = new DBFactory(key))
                Assert.True(db.IsValidConnection());
        }

        [Fact]
        public void IsValidConnectionFalseOnABadLogin()
        {
            // A login that fails makes IsValidConnection return false instead of throwing.
            using (DBFactory db = new DBFactory("MYSQL_BAD"))
                Assert.False(db.IsValidConnection());
        }

        [Fact]
        public void DefaultConstructorTakesTheKeyFromDataConfiguration()
        {
            Assert.Equal("MYSQL MYSQL 1", WebApp.Start().DefaultDatabase());
        }

        [Fact]
        public void ParameterRulesAndUnknownKey()
        {
            using (DBFactory db = new DBFactory("MYSQL"))
            {
                // A blank name is rejected, 29 characters are rejected and 28 are accepted, so the
                // length limit is 28.
                Assert.Contains("INVALID_PARAM_NAME", Assert.Throws<Exception>(() => db.AddInParam(" ", SqlType.Int, 1)).Message);
                Assert.Contains("INVALID_PARAM_NAME", Assert.Throws<Exception>(() => db.AddOutParam(new string('X', 29), SqlType.Int, 4)).Message);
                db.AddInParam(new string('X', 28), SqlType.Int, 1);

                // These become positions 1 and 2 because the 28-character parameter holds position
                // 0. DBFactory then sets their sizes to 9 and 10 even though size 0 was passed.
                db.AddOutParam("N", SqlType.BigInt, 0);
                db.AddInOutParam("D", SqlType.Decimal, 0, 1.5m);
                Assert.Equal(9, ((IDbDataParameter)db.DbParams[1]).Size);
                Assert.Equal(10, ((IDbDataParameter)db.DbParams[2]).Size);
                // For VarChar and DateTime output parameters, size 0 is rejected, unlike the
                // BigInt and Decimal cases above.
                Assert.Contains("INVALID_PARAM_SIZE", Assert.Throws<Exception>(() => db.AddOutParam("S", SqlType.VarChar, 0)).Message);
                Assert.Contains("INVALID_PARAM_SIZE", Assert.Throws<Exception>(() => db.AddInOutParam("S", SqlType.DateTime, 0, DateTime.Now)).Message);

                db.ClearParams();
                Assert.Empty(db.DbParams);
            }
            using (DBFactory db = new DBFactory("DB2"))
            {
                // On DB2 the output parameter's Value is null even though 1 was passed.
                db.AddOutParam("FLAG", SqlType.Bit, 1);
                Assert.Null(db.DbParams[0].Value);
            }
            using (DBFactory db = new DBFactory("ORACLECLIENT"))
            {
                // A decimal with 19 significant digits is mapped to DbType.VarNumeric on
                // ORACLECLIENT.
                db.AddInParam("AMOUNT", SqlType.Decimal, 12345678901234567.89m);
                Assert.Equal(DbType.VarNumeric, db.DbParams[0].DbType);
            }
            // An unknown key fails in the constructor with a plain Exception and exactly this
            // message.
            Assert.Equal("Connection Key not defined", Assert.Throws<Exception>(() => new DBFactory("NO_SUCH_KEY")).Message);
        }
    }
}
