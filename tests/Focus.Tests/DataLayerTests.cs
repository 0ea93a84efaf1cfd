/*
 * Checks the FocusDBCommand data layer against the test database. It covers attribute-driven
 * entity mapping, transactions and DataSet write-back. It also checks that SQL Server forms such
 * as isnull, getdate, with(nolock) and + for string joins still run after rewriting. MappedRow is
 * the entity the mapping tests use.
 */
using Focus.DataService;
using Focus.DBFactory;
using Focus.Entity;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Focus.Tests
{
    /// <summary>
    /// Maps to t_mapped. The test below shows which attribute makes a property the key, which one
    /// makes it read-only and which one leaves it out of the mapping.
    /// </summary>
    [TableName("t_mapped")]
    public class MappedRow
    {
        /// <summary>
        /// Code is the key, stored in column ckey. Update and Delete locate the row by this column.
        /// </summary>
        [KeyField]
        [FieldName("ckey")]
        public string Code { get; set; }

        public string cname { get; set; }

        /// <summary>
        /// OnlySelect columns are read back but never written, so the database value survives both
        /// insert and update.
        /// </summary>
        [OnlySelect]
        public string cstamp { get; set; }

        /// <summary>
        /// NotField keeps Scratch out of every statement, so it reads back as null.
        /// </summary>
        [NotField]
        public string Scratch { get; set; }
    }

    public class DataLayerTests
    {
        [Fact]
        public async Task ObjectTagSavedTwiceIsOneRow()
        {
            var app = TestHost.App;
            var srv = new bs_objtagsrv();
            var tag = new bs_objtag { ctarget = "order", ckeyid = Guid.NewGuid().ToString(), ctagcode = "urgent" };
            // Saving the same target, key and tag twice succeeds both times but leaves one row.
            Assert.True((await srv.DoSave(tag)).bsuc);
            Assert.True((await srv.DoSave(tag)).bsuc);
            var rows = await srv.GetTagData(tag.ckeyid, "order");
            Assert.Single(rows);
            Assert.Equal("urgent", rows[0].ctagcode);
            srv.Close();
        }

        [Fact]
        public async Task EntityMappingHonoursTheAttributes()
        {
            var cmd = TestHost.Sql("drop table if exists t_mapped; create table t_mapped (ckey varchar(40) primary key, cname varchar(40), cstamp varchar(40) default 'db')");
            // The insert writes ckey and cname only. cstamp takes the column default 'db', and
            // Scratch is never stored.
            await cmd.InsertAsync(new MappedRow { Code = "k1", cname = "one", cstamp = "mine", Scratch = "x" });
            var row = await cmd.QueryFirstAsync<MappedRow>("ckey=@k", new { k = "k1" });
            Assert.Equal("one", row.cname);
            Assert.Equal("db", row.cstamp);
            Assert.Null(row.Scratch);
            row.cname = "uno";
            row.cstamp = "changed";
            await cmd.UpdateAsync(row);
            // An empty where clause reads the whole table, which holds this one row.
            Assert.Equal("uno", cmd.Query<MappedRow>("", new { })[0].cname);
            Assert.Equal("db", cmd.Query<MappedRow>("", new { })[0].cstamp);
            await cmd.DeleteAsync(row);
            Assert.Empty(await cmd.QueryAsync<MappedRow>("", new { }));
            cmd.Close();
        }

        [Fact]
        public async Task TransactionIsUsedUntilRolledBackAndTheCommandGoesOn()
        {
            var cmd = TestHost.Sql("drop table if exists t_mapped; create table t_mapped (ckey varchar(40) primary key, cname varchar(40), cstamp varchar(40))");
            // The insert inside the transaction is visible to the same command before the
            // rollback.
            cmd.BeginTransAction();
            await cmd.InsertAsync(new MappedRow { Code = "a" });
            Assert.Single(await cmd.QueryAsync<MappedRow>("", new { }));
            cmd.Transaction.Rollback();
            // Rolling back through cmd.Transaction also clears that property.
            Assert.Null(cmd.Transaction);
            Assert.Empty(await cmd.QueryAsync<MappedRow>("", new { }));
            // After Close the command can still be used for the next insert.
            cmd.Close();
            await cmd.InsertAsync(new MappedRow { Code = "b" });
            Assert.Single(await cmd.QueryAsync<MappedRow>("", new { }));
            cmd.Close();
        }

        [Fact]
        public async Task UpdateWritesBackTheChangedRowsOfADataSet()
        {
            var cmd = TestHost.Sql("drop table if exists t_mapped; create table t_mapped (ckey varchar(40) primary key, cname varchar(40), cstamp varchar(40)); insert into t_mapped values ('a','A',null),('b','B',null)");
            cmd.CommandText = "select * from t_mapped";
            // Tables[0] belongs to a DataSet, which the Update call below passes in.
            DataTable dt = (await cmd.ReturnDataSetAsync1()).Tables[0];
            dt.Select("ckey='a'")[0]["cname"] = "A2";
            dt.Select("ckey='b'")[0].Delete();
            DataRow r = dt.NewRow();
            r["ckey"] = "c";
            r["cname"] = "C";
            dt.Rows.Add(r);
            // Writes back every changed row by table name and key column. Row a is modified, row b
            // is deleted and row c is added.
            cmd.Update(dt.DataSet, "t_mapped", "ckey");
            var rows = cmd.Query<MappedRow>("", new { }, null, false, "ckey");
            Assert.Equal(new[] { "a:A2", "c:C" }, rows.Select(a => a.Code + ":" + a.cname).ToArray());
            cmd.Close();
        }

        [Fact]
        public void SqlServerFormsAreRewrittenForMariaDB()
        {
            var cmd = TestHost.Sql("drop table if exists t_mapped; create table t_mapped (ckey varchar(40) primary key, cname varchar(40), cstamp varchar(40)); insert into t_mapped values ('a',null,null)");
            // The statement uses SQL Server forms. isnull on the null cname gives 'none', and
            // getdate comes back as a DateTime.
            cmd.CommandText = "select isnull(cname,'none') as n, getdate() as d from t_mapped with(nolock) where ckey=@key";
            cmd.AddParameter("key", "a");
            DataTable dt = cmd.ReturnDataSet().Tables[0];
            Assert.Equal("none", dt.Rows[0]["n"]);
            Assert.IsType<DateTime>(dt.Rows[0]["d"]);
            // The inner-IP statement of Token.CheckLogin joins its text with +.
            TestHost.Sql("delete from bs_innerip; insert into bs_innerip values ('10.1.'), ('192.168.')", cmd);
            // TablePre is put before the table name. The first probe matches only the first
            // prefix, and the second matches neither.
            Assert.Equal(new[] { "10.1." }, TestHost.Column(cmd, "select * from " + cmd.TablePre + "bs_innerip where '10.1.2.3' like cip+'%' "));
            Assert.Empty(TestHost.Column(cmd, "select * from " + cmd.TablePre + "bs_innerip where '172.16.0.1' like cip+'%' "));
            cmd.Close();
        }
    }
}
