using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using RalviRel.Platform.Server.Common;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The SQL Server stand-in (stubs/SqlServer) on a free loopback port with a fresh database, and
    /// Config/A0Platform_DB.XMl pointing at it.
    /// </summary>
    public sealed class SqlServerStandIn : IDisposable
    {
        readonly Process server;

        public SqlServerStandIn()
        {
            int port = Wait.FreePort();
            // A new file name under the temp folder for each fixture, so every run starts from an
            // empty database.
            string db = Path.Combine(Path.GetTempPath(), "a0" + Guid.NewGuid().ToString("N") + ".db");
            string dll = Path.Combine(Wait.Output("stubs/SqlServer", "net10.0"), "SqlServer.dll");
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port} \"{db}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.True(Wait.Until(() =>
            {
                // A SocketException means nothing is listening yet, so the poll tries again.
                try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; }
            }, 20000), "the SQL Server stand-in did not start");

            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "A0Platform_DB.XMl");
            var ds = new DataSet();
            ds.ReadXml(config);
            ds.Tables[0].Rows[0]["DBAdd"] = "127.0.0.1," + port;
            string temp = config + ".new";
            // The new config is written beside the old one and then swapped in with File.Replace,
            // so no reader sees a half-written file.
            ds.WriteXml(temp);
            File.Replace(temp, config, null);

            var dbh = new DBHelper();
            // Qty defaults to 7, which lets the SaveData test check that a column left unset falls
            // back to the database default.
            dbh.ExecteUDI("CREATE TABLE Goods(Id INTEGER PRIMARY KEY AUTOINCREMENT, Name NVARCHAR(50), Qty INT DEFAULT 7, At DATETIME)");
            // The helper reports failure through ErrorMsg, and an empty string means the statement
            // succeeded.
            Assert.Equal("", dbh.ErrorMsg);
        }

        public void Dispose()
        {
            // Kill throws if the process has already exited, and that is ignored here.
            try { server.Kill(); } catch (Exception) { }
        }
    }

    [CollectionDefinition("SqlServer")]
    public class SqlServerCollection : ICollectionFixture<SqlServerStandIn> { }

    [Collection("SqlServer")]
    public class DBHelperTests
    {
        readonly DBHelper dbh = new DBHelper();
        /// <summary>
        /// The parameter is unused, but asking for it makes xUnit build the fixture before the
        /// first test.
        /// </summary>
        public DBHelperTests(SqlServerStandIn server) { }

        /// <summary>
        /// Counts Goods rows with the given Name through a parameterised select, reading the single
        /// cell of the first table.
        /// </summary>
        int Count(string name)
        {
            var ht = new Hashtable { { "@Name", name } };
            return Convert.ToInt32(dbh.ExecteSelect("select count(*) from Goods where Name=@Name", ht).Tables[0].Rows[0][0]);
        }

        [Fact]
        public void SelectsWithParametersAndRunsStatementsAndProcedures()
        {
            // ExecteUDI returns the number of affected rows.
            Assert.Equal(1, dbh.ExecteUDI("insert into Goods(Name, Qty) values(N'苹果', 5)"));
            // Hashtable keys carry the "@" prefix and must match the placeholders, and values may
            // be of mixed types.
            DataSet ds = dbh.ExecteSelect("select Name, Qty from Goods where Qty=@Qty and Name=@Name", new Hashtable { { "@Qty", 5 }, { "@Name", "苹果" } });
            Assert.Equal("", dbh.ErrorMsg);
            Assert.Equal("苹果", ds.Tables[0].Rows.Cast<DataRow>().Single()["Name"]);

            dbh.ExecteUDI("CREATE PROCEDURE P_AddGoods @Name nvarchar(50), @Qty int AS INSERT INTO Goods(Name, Qty) VALUES(@Name, @Qty)");
            Assert.Equal("", dbh.ErrorMsg);
            // Runs the procedure just created, so the expected count of 1 is the row it inserts.
            Assert.Equal(1, dbh.ExecteProducts("P_AddGoods", new Hashtable { { "@Name", "proc" }, { "@Qty", 2 } }));
            Assert.Equal(1, Count("proc"));

            DataTable info = dbh.ExecteProductsRDataSet("P0TableInfoGet", new Hashtable { { "@TableName", "dbo.Goods" } }).Tables[0];
            // Each row is flattened to ColName|IsPK|Colstat|xType, in column order, and only the
            // identity key Id is flagged in the first two fields.
            Assert.Equal(new[] { "Id|1|1|56", "Name|0|0|231", "Qty|0|0|56", "At|0|0|61" },
                info.Rows.Cast<DataRow>().Select(r => $"{r["ColName"]}|{r["IsPK"]}|{r["Colstat"]}|{r["xType"]}"));
        }

        [Fact]
        public void AFailingStatementLeavesItsMessage()
        {
            // A failing statement returns 0 instead of throwing, and ErrorMsg carries the
            // database's own text.
            Assert.Equal(0, dbh.ExecteUDI("insert into NoSuchTable values(1)"));
            Assert.Contains("no such table", dbh.ErrorMsg);
            // On failure ExecteSelect returns a DataSet with no tables rather than null.
            Assert.Empty(dbh.ExecteSelect("select * from NoSuchTable").Tables);
            Assert.NotEqual("", dbh.ErrorMsg);
        }

        [Fact]
        public void SaveDataWritesAddedModifiedAndDeletedRows()
        {
            dbh.ExecteUDI("insert into Goods(Name, Qty) values(N'keep', 1), (N'drop', 2)");
            DataTable goods = dbh.ExecteSelect("select * from Goods where Name in ('keep', 'drop')").Tables[0];
            // SaveData takes the target table's name from TableName, so the select's default name
            // is replaced.
            goods.TableName = "Goods";
            // typed as SQL Server's datetime (the stand-in gives text)
            goods.Columns.Remove("At");
            // Re-adding At puts it last and leaves it DBNull in the rows that were read.
            goods.Columns.Add("At", typeof(DateTime));
            DataRow keep = goods.Rows.Cast<DataRow>().Single(r => (string)r["Name"] == "keep");
            keep["Qty"] = 9;
            // a changed key still updates the row it was read from; a date is written in the fixed format
            keep["Id"] = 12345;
            keep["At"] = new DateTime(2024, 5, 6, 7, 8, 9);
            // Delete only marks the row as Deleted, and SaveData is expected to send a delete for
            // it.
            goods.Rows.Cast<DataRow>().Single(r => (string)r["Name"] == "drop").Delete();
            DataRow added = goods.NewRow();
            // The Id given here must not be stored: the check below expects the database to assign
            // its own.
            added["Id"] = 999;
            added["Name"] = "new";
            // A date given as slash-separated text must be stored in the same fixed form as a
            // DateTime value.
            added["At"] = "2024/5/6 7:08:09";
            goods.Rows.Add(added);

            var a0 = new A0DBase();
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // A German culture during the save shows that dates are written independently of the
            // current culture; the finally block restores the old culture for later tests.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try { Assert.True(a0.SaveData(goods), a0.ErrMsg); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
            DataRow row = dbh.ExecteSelect("select * from Goods where Name='new'").Tables[0].Rows[0];
            Assert.NotEqual(999L, row["Id"]);
            // Qty was never set on the added row, so it is left out of the insert and takes the
            // default of 7.
            Assert.Equal(7L, row["Qty"]);
            Assert.Equal("2024-05-06 07:08:09", row["At"]);
            DataRow kept = dbh.ExecteSelect("select Qty, At from Goods where Name='keep'").Tables[0].Rows[0];
            Assert.Equal(9L, kept["Qty"]);
            Assert.Equal("2024-05-06 07:08:09", kept["At"]);
            Assert.Equal(0, Count("drop"));

            var unchanged = new DataSet();
            unchanged.Tables.Add(new DataTable("Goods"));
            // A table with no changed rows makes SaveData return false with a fixed message in
            // ErrMsg.
            Assert.False(a0.SaveData(unchanged));
            Assert.Equal("没有要插入的数据。", a0.ErrMsg);
        }

        [Fact]
        public void SaveDataFailsWithoutAKeyAndRollsBackAFailingBatch()
        {
            var t = new DataTable("Missing");
            t.Columns.Add("Id");
            t.Rows.Add("1");
            var ds = new DataSet();
            ds.Tables.Add(t);
            // A table that has no primary key is refused before any statement runs, and the
            // message names the table.
            Assert.False(dbh.SaveData(ds));
            Assert.Equal("表[Missing]没有主键", dbh.ErrorMsg);

            // one failing statement rolls back the whole batch and leaves the statements in the message
            dbh.ExecteUDI("CREATE TABLE Strict(Code NVARCHAR(10) PRIMARY KEY, Qty INT NOT NULL)");
            var strict = new DataTable("Strict");
            strict.Columns.Add("Code");
            strict.Columns.Add("Qty");
            strict.Rows.Add("ok", "1");
            // The second row's Qty is null, so its insert violates NOT NULL.
            strict.Rows.Add("bad", null);
            ds = new DataSet();
            ds.Tables.Add(strict);
            Assert.False(dbh.SaveData(ds));
            Assert.Contains("NOT NULL", dbh.ErrorMsg);
            // The message lists the batch's statements joined by "\n". A null value is dropped
            // from the column list, and untyped string columns are written as N'' literals.
            Assert.Contains(" 错误语句:Insert into [Strict]([Code],[Qty]) Values(N'ok',N'1')\nInsert into [Strict]([Code]) Values(N'bad')", dbh.ErrorMsg);
            // The valid first row is gone too, because the whole batch was rolled back.
            Assert.Empty(dbh.ExecteSelect("select * from Strict").Tables[0].Rows);
        }

        [Fact]
        public void TransactionsRollBackAndCommitTwiceOnOneHelper()
        {
            // Two rounds show that one helper can start a new transaction after both a rollback
            // and a commit.
            for (int i = 0; i < 2; i++)
            {
                // The transaction goes into ExecteUDI, but RollBack and Commit take none, so the
                // helper ends the one it last began.
                var tran = dbh.BeginTran();
                Assert.Equal(1, dbh.ExecteUDI("insert into Goods(Name) values(N'tran" + i + "')", tran));
                dbh.RollBack();
                Assert.Equal(0, Count("tran" + i));

                tran = dbh.BeginTran();
                Assert.Equal(1, dbh.ExecteUDI("insert into Goods(Name) values(N'tran" + i + "')", tran));
                dbh.Commit();
                Assert.Equal(1, Count("tran" + i));
            }
        }
    }
}
