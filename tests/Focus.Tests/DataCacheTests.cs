/*
 * Checks DataCache, which sits in front of the database for voucher layouts, data-permission SQL
 * fragments and per-user values kept in Redis. Tests seed rows with TestHost.Sql and read through
 * DataCache. They then change rows behind its back and show that reads keep returning the earlier
 * result until the matching Refresh method runs. Other tests check what survives the Redis round
 * trip: column types of an empty table, label rows merged into the OA head, and per-user keys that
 * can be saved and deleted.
 */
using Focus.DataService;
using Focus.DBFactory;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Focus.Tests
{
    public class DataCacheTests
    {
        /// <summary>
        /// Every call resolves DataCache from a new scope, so each test works with its own
        /// instance.
        /// </summary>
        static DataCache NewCache()
        {
            return TestHost.Services.CreateScope().ServiceProvider.GetRequiredService<DataCache>();
        }

        /// <summary>
        /// Runs the SQL on the given command and returns the first table of the result.
        /// </summary>
        static DataTable Rows(FocusDBCommand cmd, string sql)
        {
            cmd.CommandText = sql;
            return cmd.ReturnDataSet().Tables[0];
        }

        [Fact]
        public async Task GetReadsTheTableOnceThenRedisUntilRefreshed()
        {
            var dc = NewCache();
            var cmd = TestHost.Sql("delete from bs_voucheritems where cvoucherno='vt_dc'; insert into bs_voucheritems (bs_voucheritems_autoid, cvoucherno, datatype, irow, icol) values ('vt_dc1','vt_dc','文本',1,1),('vt_dc2','vt_dc','文本',2,1)");
            // Refreshing first means a key left over from an earlier run cannot supply stale rows
            // to the first read.
            await dc.RefreshVoucherItems("vt_dc");
            Assert.Equal(2, (await dc.GetVoucherItems(cmd, "vt_dc", "")).Rows.Count);
            // The row is deleted directly in the database. The next read still returns 2 rows,
            // because the cached copy is served.
            TestHost.Sql("delete from bs_voucheritems where bs_voucheritems_autoid='vt_dc2'");
            Assert.Equal(2, (await dc.GetVoucherItems(cmd, "vt_dc", "")).Rows.Count);
            // After the refresh the cache is rebuilt from the table, and only vt_dc1 remains.
            await dc.RefreshVoucherItems("vt_dc");
            Assert.Equal("vt_dc1", (await dc.GetVoucherItems(cmd, "vt_dc", "")).Rows.Cast<DataRow>().Single()["bs_voucheritems_autoid"]);
            cmd.Close();
        }

        [Fact]
        public async Task RefreshDropsTheInProcessCopy()
        {
            var dc = NewCache();
            // bhead 1 puts a row in the head info and 0 in the body, so each read starts with one
            // row.
            var cmd = TestHost.Sql("delete from bs_voucheritems where cvoucherno='vt_dm'; insert into bs_voucheritems (bs_voucheritems_autoid, cvoucherno, datatype, bhead, irow, icol) values ('vt_dm1','vt_dm','文本',1,1,1),('vt_dm2','vt_dm','文本',0,1,1)");
            Assert.Single((await dc.GetVoucherHeadInfo(cmd, "vt_dm", "")).Rows);
            Assert.Single((await dc.GetVoucherBodyInfo(cmd, "vt_dm", "")).Rows);
            // Moves vt_dm2 into the head. The head read right after still shows the cached single
            // row.
            TestHost.Sql("update bs_voucheritems set bhead=1 where bs_voucheritems_autoid='vt_dm2'");
            Assert.Single((await dc.GetVoucherHeadInfo(cmd, "vt_dm", "")).Rows);
            // The head refresh is synchronous while the body refresh is awaited. After both, the
            // head has 2 rows and the body has none.
            dc.RefreshVoucherHeadInfo("vt_dm");
            await dc.RefreshVoucherBodyInfo("vt_dm");
            Assert.Equal(2, (await dc.GetVoucherHeadInfo(cmd, "vt_dm", "")).Rows.Count);
            Assert.Empty((await dc.GetVoucherBodyInfo(cmd, "vt_dm", "")).Rows);
            cmd.Close();
        }

        [Fact]
        public async Task AnEmptyTableComesBackFromRedisWithItsColumns()
        {
            var dc = NewCache();
            var cmd = new FocusDBCommand();
            await dc.RefreshVoucherItems("vt_dc_none");
            // The first read comes from the database and keeps typed columns. The second read
            // comes from Redis.
            DataTable read = await dc.GetVoucherItems(cmd, "vt_dc_none", "");
            DataTable cached = await dc.GetVoucherItems(cmd, "vt_dc_none", "");
            Assert.Equal(typeof(int), read.Columns["irow"].DataType);
            Assert.Empty(cached.Rows);
            Assert.Equal(read.Columns.Cast<DataColumn>().Select(a => a.ColumnName), cached.Columns.Cast<DataColumn>().Select(a => a.ColumnName));
            // The cached copy keeps the column names but turns every column into string, so irow
            // is no longer int.
            Assert.Equal(typeof(string), cached.Columns["irow"].DataType);
            cmd.Close();
        }

        [Fact]
        public async Task DataPermissionFragmentForUserGroupAndUndefinedRules()
        {
            // vt_b1 is a user rule on ccuscode, granted C1 to vt_u1. vt_b2 is a group rule on
            // cdepcode, granted D1 to group vt_g1, whose member is vt_u2. vt_b3 has a definition
            // but no bs_dataauthm grant for its table.
            var cmd = TestHost.Sql(@"delete from bs_dataauthbase where id like 'vt_%'; delete from bs_dataauthdefinec where id like 'vt_%';
                delete from bs_dataauthm where id like 'vt_%'; delete from bs_dataauthc where id like 'vt_%'; delete from oa_groupuser where oa_groupuser_id='vt_g1';
                insert into bs_dataauthbase (id, ccode, cauthtable, cauthtype) values ('vt_b1','vt_b1','vt_cus','user'),('vt_b2','vt_b2','vt_dep','group'),('vt_b3','vt_b3','vt_nodef','user');
                insert into bs_dataauthdefinec (id, cbasecode, cobjectcode, cdatafield) values ('vt_d1','vt_b1','vt_dca1','ccuscode'),('vt_d2','vt_b2','vt_dca2','cdepcode'),('vt_d3','vt_b3','vt_dca3','ccuscode');
                insert into bs_dataauthm (id, ctablename, copercode, cgroupcode) values ('vt_m1','vt_cus','vt_u1',null),('vt_m2','vt_dep',null,'vt_g1');
                insert into bs_dataauthc (id, cdatacode) values ('vt_m1','C1'),('vt_m2','D1');
                insert into oa_groupuser (oa_groupuser_id, cusercode) values ('vt_g1','vt_u2');
                drop table if exists vt_dcorder; create table vt_dcorder (ccode varchar(20), ccuscode varchar(20), cdepcode varchar(20));
                insert into vt_dcorder values ('o1','C1','D1'),('o2','C2','D2'),('o3','C1','D2')");
            var dc = NewCache();
            string user = await dc.GetVoucherAuthModal(cmd, "vt_dca1", true);
            string group = await dc.GetVoucherAuthModal(cmd, "vt_dca2", true);
            // The fragment is a format string: {0} is the user code and {1} the table alias,
            // spliced after "where 1=1".
            Func<string, string, string> codes = (frag, usercode) => string.Join(",", Rows(cmd, "select ccode from vt_dcorder t where 1=1 " + string.Format(frag, usercode, "t") + " order by ccode").Rows.Cast<DataRow>().Select(a => a[0]));
            // For vt_u1 the user rule keeps the orders with ccuscode C1, which are o1 and o3.
            // vt_u2 has no direct grant and gets nothing.
            Assert.Equal("o1,o3", codes(user, "vt_u1"));
            Assert.Equal("", codes(user, "vt_u2"));
            // The group rule keeps cdepcode D1 for vt_u2 through its group, giving o1. vt_u1 is
            // not in the group.
            Assert.Equal("o1", codes(group, "vt_u2"));
            Assert.Equal("", codes(group, "vt_u1"));
            // A rule whose table has no grants yields a condition that matches no row.
            Assert.Equal(" and 1=2 ", await dc.GetVoucherAuthModal(cmd, "vt_dca3", true));
            cmd.Close();
        }

        [Fact]
        public async Task HeadForOAAppendsTheLabels()
        {
            // Two head items are seeded, one with bhead '1' and one with bhead null, plus a body
            // item with '0'. The two labels differ in cxtype, bvisible and ilength.
            var cmd = TestHost.Sql(@"delete from bs_voucheritems where cvoucherno='vt_oa'; delete from bs_voucherlabel where cvoucherno='vt_oa';
                insert into bs_voucheritems (bs_voucheritems_autoid, cvoucherno, bhead, ctabtext, irow, icol, cdatafield, datatype) values
                ('vt_oa1','vt_oa','1','a',2,1,'ccode','文本'),('vt_oa2','vt_oa',null,'a',1,1,'ddate','日期'),('vt_oa3','vt_oa','0','a',1,1,'cinv','文本');
                insert into bs_voucherlabel (id, cvoucherno, ctabtext, irow, icol, cdescription, cxtype, bvisible, ilength) values
                ('vt_oal1','vt_oa','a',1,1,'说明','',null,null),('vt_oal2','vt_oa','a',2,1,'打印','button','0',80)");
            var dc = NewCache();
            await dc.RefreshVoucherHeadForOA("vt_oa");
            await dc.RefreshVoucherlabel("vt_oa");
            // The head items come first, ordered by irow, so vt_oa2 (row 1) precedes vt_oa1 (row
            // 2), and the body item is absent. The labels are appended after them.
            var rows = (await dc.GetVoucherHeadForOA(cmd, "vt_oa", "")).Rows.Cast<DataRow>()
                .Select(a => a["bs_voucheritems_autoid"] + ":" + a["datatype"] + ":" + a["bvisible"] + ":" + a["ilength"] + ":" + a["description"]);
            // The label datatype comes from cxtype: empty gives the label type and "button" gives
            // the button type. A null bvisible becomes 1 and a null ilength becomes 100.
            Assert.Equal(new[] { "vt_oa2:日期:::", "vt_oa1:文本:::", "vt_oal1:标签:1:100:说明", "vt_oal2:按钮:0:80:打印" }, rows);
            cmd.Close();
        }

        [Fact]
        public async Task CorpCodeNameAndJobTableRoundTrip()
        {
            var dc = NewCache();
            await dc.SaveMyCorpCode("vt_k", "C01");
            await dc.SaveMyCorpName("vt_k", "测试公司");
            Assert.Equal("C01", await dc.GetMyCorpCode("vt_k"));
            // The name is read straight from the Redis key mycorpname_ plus the user code, the
            // same key the authentication tests set for LoginInfo.
            Assert.Equal("测试公司", await dc.Cache.GetAsync<string>("mycorpname_vt_k"));
            var dt = new DataTable();
            dt.Columns.Add("ctitle");
            dt.Rows.Add("审批单据");
            // The job table is stored per user. After DeleteJobCache, GetMyJob returns null rather
            // than an empty table.
            await dc.SetJobCache("vt_u", dt);
            Assert.Equal("审批单据", (await dc.GetMyJob("vt_u")).Rows[0]["ctitle"]);
            await dc.DeleteJobCache("vt_u");
            Assert.Null(await dc.GetMyJob("vt_u"));
        }
    }
}
