/*
 * xUnit tests of LoadersTable and LogTable against a live connection. xUnit makes a new instance
 * for each Fact, so the constructor's Db.Reset runs before every test.
 */
using System;
using System.Data.OracleClient;
using DataLayer;
using ReadDataFromDB;
using Xunit;

namespace FilesToOracleUploader.Tests
{
    public class DataLayerTests
    {
        public DataLayerTests()
        {
            Db.Reset();
        }

        [Fact]
        public void SaveLogAndGetLogIdFindTheSameRow()
        {
            int loader = Db.Loader("log", "");
            // An older row for the same loader and user sits beside the new one, so the id
            // GetLogId returns is checked against one of two candidates.
            Db.Exec("insert into load_log (TABNAME_ID, USER_NAME, DATE_START) values (:p0, 'tester', now() - interval '1 hour')", loader);
            using (OracleConnection con = new OracleConnection(Db.Con))
            {
                con.Open();
                LoadersTable table = new LoadersTable();
                DateTime start = DateTime.Now;
                // start goes by ref: SaveLog cuts it to whole seconds, e.g. 10:15:30.742 becomes
                // 10:15:30.000, and that value is what GetLogId and the assertion use.
                string error = table.SaveLog(loader, "tester", con, "Start", ref start, Queries.Get("SaveDataToLog", "SQL"),
                    "", DateTime.MinValue, DateTime.MinValue, "Scheduler");
                string error2;
                int id = table.GetLogId(loader, "tester", start, con, out error2, Queries.Get("GetLogId", "SQL"));

                Assert.Equal("", error + error2);
                object[] row = Db.Rows("select ID, DATE_LOAD, DATE_END, STATUS from load_log where DATE_START = DATE_LOAD")[0];
                Assert.Equal(new object[] { id, start, start, "Start" }, row);
            }
        }

        [Fact]
        public void QueryWithoutSqlFileEndsInErrorList()
        {
            using (OracleConnection con = new OracleConnection(Db.Con))
            {
                con.Open();
                LoadersTable table = new LoadersTable();
                // The missing query is recorded in errorList and nothing runs, so the table keeps
                // no rows; SaveSpecific returns LogTable's own error text.
                table.LoadSpecific("NoSuchQuery", null, con, FactoryConsole.const_Path);
                string saved = new LogTable().SaveSpecific("NoSuchQuery", null, con, FactoryConsole.const_Path, null);

                Assert.Contains("NoSuchQuery", table.errorList[0]);
                Assert.Equal(0, table.Rows.Count);
                Assert.Contains("NoSuchQuery", saved);
            }
        }
    }
}
