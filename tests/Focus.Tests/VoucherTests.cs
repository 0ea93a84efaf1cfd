/*
 * Integration tests that drive VoucherSave's save, delete, back-write and numbering calls against
 * the host's real database and Redis. A lazily run setup script, shared by every test, recreates
 * the vt_ scratch tables and procedures, and replaces the vt_ rows in the model, component, check,
 * flow, back-write and voucher-type tables. It also evicts the Redis keys named after those rows.
 * Each test builds head and body tables with the helpers, saves through a fresh VoucherSave, then
 * reads the tables back with Rows and compares colon-joined strings. Two plugin classes are
 * registered for one model, so the tests can see that the save pipeline loads and calls them.
 */
using Focus.Cache;
using Focus.Common;
using Focus.DataService;
using Focus.DBFactory;
using Focus.Entity;
using Focus.Plugins;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Focus.Tests
{
    /// <summary>
    /// Registered in bs_compnent for model vt_voext only; the plugin test passes the memo "typed"
    /// and expects the stored row to hold this plugin's value instead, so its change to the first
    /// head row reaches the database.
    /// </summary>
    public class VtBeforeSave : IBeforVoucherSave
    {
        public void BeforVoucherSave(ref string keyid, string voucherno, DataTable dthead, DataTable[] dtbody, BillState state, FocusDBCommand cmd)
        {
            dthead.Rows[0]["cmemo"] = "by plugin";
        }
    }

    /// <summary>
    /// Registered for vt_voext only; each call appends voucherno:keyid:state:body row count, e.g.
    /// "vt_voext:&lt;key&gt;:Create:1" for a one-row body.
    /// </summary>
    public class VtAfterSave : IAfterVoucherSave
    {
        /// <summary>
        /// Static and never cleared, so it collects calls from every save in the run; the test
        /// checks it with Contains rather than equality.
        /// </summary>
        public static readonly List<string> Calls = new List<string>();

        public void AfterVoucherSave(ref string keyid, string voucherno, DataTable dthead, DataTable[] dtbody, BillState state, FocusDBCommand cmd)
        {
            Calls.Add(voucherno + ":" + keyid + ":" + state + ":" + dtbody[0].Rows.Count);
        }
    }

    /// <summary>
    /// Every test shares the fixed vt_ rows and Redis keys written by the setup script; the
    /// assembly attribute in TestHost turns off parallel tests, so tests never run at the same
    /// time.
    /// </summary>
    public class VoucherTests
    {
        /// <summary>
        /// Seven model ids get an identical head/body layout in the setup loop and differ only in
        /// their flag and procedure columns. vt_volog sets blogdetail, vt_vodel sets bvirtualdel,
        /// vt_voext names the before/after save procedures and vt_vochk names the before-delete
        /// procedure. vt_voafd is later given an after-delete procedure that is never created.
        /// </summary>
        static readonly string[] Models = { "vt_vo", "vt_volog", "vt_voext", "vt_vodel", "vt_vochk", "vt_vobw", "vt_voafd" };

        /// <summary>
        /// Lazy, so the script runs once per test run, whichever test reaches NewSave first. Each
        /// table is cleared of its vt_% rows before the inserts, so a rerun against the same
        /// database does not hit duplicate ids.
        /// </summary>
        static readonly Lazy<bool> _setup = new Lazy<bool>(() =>
        {
            // Builds the host before any command or cache call below, so they run with its
            // settings.
            var app = TestHost.App;
            // vt_cls holds '01' and '0102' as existing codes for the code-rule test. Each
            // procedure writes its own name into vt_proclog. vt_vo2 has a bs_voucher row pointing
            // at vt_vo but no model row, and its save lands in vt_vo/vt_vos. Back-write vt_bw1
            // links csrcautoid to vt_srcs_autoid and sums iqty into iqtydone; its cinv entry
            // stores the text 'A' with its quotes. Type vt_ty1 is built from the VT prefix, then
            // &year, then cdepcode, in that order.
            var sql = @"drop table if exists vt_vo, vt_vos, vt_voref, vt_srcs, vt_proclog, vt_cls;
                create table vt_vo (id varchar(64) primary key, ccode varchar(40), cdepcode varchar(40), imoney decimal(18,4), cmemo varchar(200), cversion varchar(40), bsysdel varchar(4), dcreatetime varchar(30), dmodifytime varchar(30));
                create table vt_vos (vt_vos_autoid varchar(64) primary key, vt_vos_id varchar(64), cinv varchar(40), iqty decimal(18,4), csrcautoid varchar(64));
                create table vt_voref (cref varchar(40), csrcid varchar(64));
                create table vt_srcs (vt_srcs_autoid varchar(64) primary key, iqtydone decimal(18,4));
                create table vt_proclog (cname varchar(20), cvoucherno varchar(40), ckeyid varchar(64), cstate varchar(20));
                create table vt_cls (ccode varchar(20)); insert into vt_cls values ('01'),('0102');
                drop procedure if exists vt_svbefore; create procedure vt_svbefore(voucherno varchar(40), keyid varchar(64), state varchar(20)) insert into vt_proclog values ('before', voucherno, keyid, state);
                drop procedure if exists vt_svafter; create procedure vt_svafter(voucherno varchar(40), keyid varchar(64), state varchar(20)) insert into vt_proclog values ('after', voucherno, keyid, state);
                drop procedure if exists vt_delbefore; create procedure vt_delbefore(voucherno varchar(40), keyid varchar(64)) insert into vt_proclog values ('beforedel', voucherno, keyid, null);
                delete from bs_vomodelm where id like 'vt_%'; delete from bs_vomodelc where id like 'vt_%'; delete from bs_vomodeltab where id like 'vt_%';
                delete from bs_compnent where id like 'vt_%'; delete from bs_checktable where id like 'vt_%'; delete from bs_flow where id like 'vt_%';
                delete from bs_voucheritems where cvoucherno='vt_vodel'; delete from bs_backwrite where id like 'vt_%'; delete from bs_backwritec where id like 'vt_%'; delete from bs_backwritec1 where id like 'vt_%';
                delete from bs_voucher where id like 'vt_%'; insert into bs_voucher values ('vt_vo2','vt_vo2','vt_vo');
                delete from bs_vouchtypem where id like 'vt_%'; delete from bs_vouchtypec where id like 'vt_%'; delete from pb_flow where cvoucherno='vt_no';
                insert into bs_compnent values ('vt_cp1','vt_voext','IBeforVoucherSave','Focus.Tests','Focus.Tests.VtBeforeSave',1,'1'),('vt_cp2','vt_voext','IAfterVoucherSave','Focus.Tests','Focus.Tests.VtAfterSave',1,'1');
                insert into bs_checktable values ('vt_ck1','vt_vochk','vt_vo','id','vt_voref','csrcid','id','单据已被{cref}引用');
                insert into bs_flow values ('vt_fl1','vt_vodel','单号{ccode} 金额{imoney}');
                insert into bs_voucheritems (bs_voucheritems_autoid, cvoucherno, bhead, cdatafield, datatype, idigits) values ('vt_vodel1','vt_vodel','1','imoney','数字',2);
                insert into bs_backwrite values ('vt_bw1','vt_vobw','vt_srcs'); insert into bs_backwritec values ('vt_bwc1','vt_bw1','csrcautoid','vt_srcs_autoid'),('vt_bwc3','vt_bw1','cinv','''A''');
                insert into bs_backwritec1 values ('vt_bwd1','vt_bw1','iqty','sum','iqtydone');
                insert into bs_backwrite values ('vt_bw2','vt_vo2','vt_srcs'); insert into bs_backwritec values ('vt_bwc2','vt_bw2','csrcautoid','vt_srcs_autoid');
                insert into bs_backwritec1 values ('vt_bwd2','vt_bw2','iqty','','iqtydone');
                insert into bs_vouchtypem values ('vt_ty1','vt_ty1','1','VT',3,null),('vt_ty2','vt_ty2','0',null,null,'224');
                insert into bs_vouchtypec values ('vt_tc1','vt_ty1','&year',1),('vt_tc2','vt_ty1','cdepcode',2);";
            foreach (var m in Models)
            {
                // Format arguments put '1' or a procedure name into a column only for the model
                // listed above; every other model gets an empty string there. Each model gets a
                // head tab on vt_vo, a body tab on vt_vos and seven field rows: four head fields
                // and three body fields. The edit test's log counts rest on these fields.
                sql += string.Format(@"insert into bs_vomodelm (id, ccode, ctitle, blogdetail, bvirtualdel, cbeforesave, caftersave, cbeforedel) values ('{0}','{0}','测试单','{1}','{2}','{3}','{4}','{5}');
                    insert into bs_vomodeltab values ('{0}m','{0}','vt_vo','表头','1',null),('{0}b','{0}','vt_vos','明细','0','1');
                    insert into bs_vomodelc values ('{0}1','{0}','ccode','单据号','vt_vo','表头','是','否','是','文本',null),('{0}2','{0}','cdepcode','部门','vt_vo','表头','是','是','否','文本',null),
                    ('{0}3','{0}','imoney','金额','vt_vo','表头','是','是','否','数字',2),('{0}4','{0}','cmemo','备注','vt_vo','表头','是','是','否','文本',null),
                    ('{0}5','{0}','cinv','存货','vt_vos','明细','否','否','否','文本',null),('{0}6','{0}','iqty','数量','vt_vos','明细','否','是','否','数字',2),
                    ('{0}7','{0}','csrcautoid','来源','vt_vos','明细','否','是','否','文本',null);",
                    m, m == "vt_volog" ? "1" : "", m == "vt_vodel" ? "1" : "", m == "vt_voext" ? "vt_svbefore" : "", m == "vt_voext" ? "vt_svafter" : "", m == "vt_vochk" ? "vt_delbefore" : "");
                // Keys are the prefix joined to the model id, e.g. "vomodelmvt_vo"; deleting them
                // keeps values cached under those keys in an earlier run from outliving the rows
                // just rewritten.
                foreach (var k in new[] { "vomodelm", "vomodelc", "vomodeltab", "backwrite" }) { RedisCacheHelper.Instance.Delete(k + m); }
            }
            // The whole script runs as one batch on a new command, which is closed straight away.
            // The appended update gives vt_voafd an after-delete procedure name that the script
            // never creates; the delete test relies on this to make a delete fail.
            TestHost.Sql(sql + "update bs_vomodelm set cafterdel='vt_noproc' where id='vt_voafd';").Close();
            // These keys are tied to back-write ids, to the vt_vo2 voucher and to the component
            // list rather than to a model id, so the per-model loop does not reach them.
            foreach (var k in new[] { "backwritecvt_bw1", "backwritec1vt_bw1", "backwritevt_vo2", "backwritecvt_bw2", "backwritec1vt_bw2", "vouchercomponent" }) { RedisCacheHelper.Instance.Delete(k); }
            return true;
        });

        /// <summary>
        /// Flattens each row into colon-joined text. Decimal values use "0.##", so 12.3456 reads
        /// "12.35" and 1.0000 reads "1". Other values use ToString, so a database null becomes "".
        /// Text columns keep their stored form, which is why the log test expects "3.0000".
        /// </summary>
        static string[] Rows(FocusDBCommand cmd, string sql)
        {
            cmd.CommandText = sql;
            return cmd.ReturnDataSet().Tables[0].Rows.Cast<DataRow>().Select(r => string.Join(":", r.ItemArray.Select(a => a is decimal d ? d.ToString("0.##") : a.ToString()))).ToArray();
        }

        /// <summary>
        /// Reading _setup forces the setup script to run first. Each call opens a new DI scope, so
        /// every VoucherSave gets its own scoped DataCache.
        /// </summary>
        static VoucherSave NewSave()
        {
            var setup = _setup.Value;
            var dc = TestHost.Services.CreateScope().ServiceProvider.GetRequiredService<DataCache>();
            return new VoucherSave(new UserInfo { UserCode = "vt_user", UserName = "测试员" }, dc);
        }

        /// <summary>
        /// Values are added in column order, and imoney is added after the loop, so the money
        /// argument comes last in Rows.Add. An empty id asks for a new voucher; passing an existing
        /// key makes the save an edit.
        /// </summary>
        static DataTable Head(string id, string ccode, decimal money, string memo = "", string dep = "D1")
        {
            var dt = new DataTable();
            foreach (var c in new[] { "id", "ccode", "cdepcode", "cmemo" }) { dt.Columns.Add(c); }
            dt.Columns.Add("imoney", typeof(decimal));
            dt.Rows.Add(id, ccode, dep, memo, money);
            return dt;
        }

        /// <summary>
        /// The table name must be vt_vos, the body tab's table. Row arrays are in the order autoid,
        /// cinv, iqty, csrcautoid, with an empty autoid for a new row. Body() with no arguments
        /// gives an empty table.
        /// </summary>
        static DataSet Body(params object[][] rows)
        {
            var dt = new DataTable("vt_vos");
            foreach (var c in new[] { "vt_vos_autoid", "cinv" }) { dt.Columns.Add(c); }
            dt.Columns.Add("iqty", typeof(decimal));
            dt.Columns.Add("csrcautoid");
            foreach (var r in rows) { dt.Rows.Add(r); }
            var ds = new DataSet();
            ds.Tables.Add(dt);
            return ds;
        }

        /// <summary>
        /// A null del becomes an empty Hashtable. Otherwise del maps a body table name to an
        /// ArrayList of autoids to remove, as the edit test builds it.
        /// </summary>
        static Task<VoucherSaveResult> Save(FocusDBCommand cmd, string vo, DataTable head, DataSet body, Hashtable del = null, string fileid = "")
        {
            return NewSave().SaveVoucher(cmd, vo, head, body, del ?? new Hashtable(), fileid);
        }

        /// <summary>
        /// 12 hex chars of a new GUID, so each voucher code is unique and the duplicate check never
        /// meets rows from earlier runs.
        /// </summary>
        static string Code() { return Guid.NewGuid().ToString("N").Substring(0, 12); }

        [Fact]
        public async Task SaveWritesANewVoucherWithItsRows()
        {
            string code = Code(), fileid = Guid.NewGuid().ToString();
            // The attachment row starts with btmp '1' and with its own id as cvoucherid. The
            // command is reused for the save, so both share one connection.
            var cmd = TestHost.Sql("insert into bs_vouchfiles (id, cvoucherno, cvoucherid, cfilename, btmp) values ('" + fileid + "','vt_vo','" + fileid + "','f.txt','1')");
            var r = await Save(cmd, "vt_vo", Head("", code, 12.3456m), Body(new object[] { "", "A", 2.3333m, null }, new object[] { "", "B", 1m, null }), null, fileid);
            Assert.True(r.Suc, r.Message);
            // 36 is the length of a GUID string with hyphens, the form expected for a new key.
            Assert.Equal(36, r.KeyID.Length);
            Assert.Equal(new[] { code + ":12.35:1" }, Rows(cmd, "select ccode, imoney, dcreatetime<>'' from vt_vo where id='" + r.KeyID + "'"));
            Assert.Equal(new[] { "A:2.33", "B:1" }, Rows(cmd, "select cinv, iqty from vt_vos where vt_vos_id='" + r.KeyID + "' order by cinv"));
            Assert.Equal(new[] { "add:新增单据:vt_user" }, Rows(cmd, "select ctype, cmemo, copercode from bs_volog where cvoucherid='" + r.KeyID + "'"));
            // The save is expected to point the attachment at the new key and clear btmp.
            Assert.Equal(new[] { r.KeyID + ":0" }, Rows(cmd, "select cvoucherid, btmp from bs_vouchfiles where id='" + fileid + "'"));
            cmd.Close();
        }

        [Fact]
        public async Task EditChangesAddsAndDeletesRowsAndLogsWhatChanged()
        {
            var cmd = new FocusDBCommand();
            string code = Code();
            var r = await Save(cmd, "vt_volog", Head("", code, 5m, "old"), Body(new object[] { "", "A", 3m, null }, new object[] { "", "B", 1m, null }));
            // Ordered by cinv, so ids[0] is row A and ids[1] is row B.
            string[] ids = Rows(cmd, "select vt_vos_autoid from vt_vos where vt_vos_id='" + r.KeyID + "' order by cinv");
            var del = new Hashtable { { "vt_vos", new ArrayList { ids[1] } } };
            // Keeps A with quantity 3→5, adds C and deletes B through del.
            var r2 = await Save(cmd, "vt_volog", Head(r.KeyID, code, 5m, "new"), Body(new object[] { ids[0], "A", 5m, null }, new object[] { "", "C", 2m, null }), del);
            Assert.True(r2.Suc, r2.Message);
            Assert.Equal(r.KeyID, r2.KeyID);
            Assert.Equal(new[] { "new:1" }, Rows(cmd, "select cmemo, dmodifytime<>'' from vt_vo where id='" + r.KeyID + "'"));
            Assert.Equal(new[] { "1:A:5", "0:C:2" }, Rows(cmd, "select vt_vos_autoid='" + ids[0] + "', cinv, iqty from vt_vos where vt_vos_id='" + r.KeyID + "' order by cinv"));
            // Deleted rows log every body field with an empty new value; B's null csrcautoid also
            // gives an empty old value.
            Assert.Equal(new[] { "修改:cmemo:old:new", "修改行:iqty:3.0000:5.0000", "删除行:cinv:B:", "删除行:csrcautoid::", "删除行:iqty:1.0000:" },
                Rows(cmd, "select cstate, cdatafield, coldvalue, cnewvalue from pb_logdetail where cvocherid='" + r.KeyID + "' and cstate in ('修改','修改行','删除行') order by cstate, cdatafield"));
            // 4 head fields on the first save and 9 body entries, i.e. 3 body fields × 3 added
            // rows (A and B at first, C in the edit).
            Assert.Equal(new[] { "新增:4", "新增行:9" }, Rows(cmd, "select cstate, count(*) from pb_logdetail where cvocherid='" + r.KeyID + "' and cstate like '新增%' group by cstate order by cstate"));
            Assert.Equal(new[] { "修改单据" }, Rows(cmd, "select cmemo from bs_volog where cvoucherid='" + r.KeyID + "' and ctype='edit'"));
            cmd.Close();
        }

        [Fact]
        public async Task SaveRefusesMissingRequiredFieldsAndDuplicateKeys()
        {
            var cmd = new FocusDBCommand();
            string code = Code();
            // A missing required head field throws instead of returning a failed result.
            var ex = await Assert.ThrowsAsync<Exception>(() => Save(cmd, "vt_vo", Head("", "", 1m), Body(new object[] { "", "A", 1m, null })));
            Assert.Equal("如下字段为必填项:[ 单据号 ]", ex.Message);
            // An empty body cinv returns a failed result rather than throwing.
            var r = await Save(cmd, "vt_vo", Head("", code, 1m), Body(new object[] { "", "", 1m, null }));
            Assert.Equal("字段[存货]不允许为空", r.Message);
            Assert.True((await Save(cmd, "vt_vo", Head("", code, 1m), Body())).Suc);
            // A DataSet with no body table is also accepted.
            Assert.True((await Save(cmd, "vt_vo", Head("", code + "n", 1m), new DataSet())).Suc);
            r = await Save(cmd, "vt_vo", Head("", code, 2m), Body());
            Assert.Equal("False:存在重复单据记录", r.Suc + ":" + r.Message);
            string other = (await Save(cmd, "vt_vo", Head("", code + "b", 1m), Body())).KeyID;
            r = await Save(cmd, "vt_vo", Head(other, code, 1m), Body());
            Assert.Equal("False:存在重复单据记录", r.Suc + ":" + r.Message);
            Assert.Equal(new[] { "1" }, Rows(cmd, "select count(*) from vt_vo where ccode='" + code + "'"));
            cmd.Close();
        }

        [Fact]
        public async Task SaveRunsTheProceduresAndPluginsTheModelNames()
        {
            var cmd = new FocusDBCommand();
            var r = await Save(cmd, "vt_voext", Head("", Code(), 1m, "typed"), Body(new object[] { "", "A", 1m, null }));
            Assert.True(r.Suc, r.Message);
            Assert.Equal(new[] { "by plugin" }, Rows(cmd, "select cmemo from vt_vo where id='" + r.KeyID + "'"));
            Assert.Contains("vt_voext:" + r.KeyID + ":Create:1", VtAfterSave.Calls);
            // Ordered by cname, so "after" sorts before "before". Both procedures receive state
            // "add", while the after-save plugin sees Create.
            Assert.Equal(new[] { "after:vt_voext:add", "before:vt_voext:add" }, Rows(cmd, "select cname, cvoucherno, cstate from vt_proclog where ckeyid='" + r.KeyID + "' order by cname"));
            cmd.Close();
        }

        [Fact]
        public async Task DeleteRemovesHeadRowsFlowAndAttachments()
        {
            var cmd = new FocusDBCommand();
            string code = Code(), fileid = Guid.NewGuid().ToString(), fname = "vt_" + fileid + ".txt";
            // The attachment file lives under the web root's sysplat/dataget/files folder; it is
            // created here so the delete can be seen removing it.
            string path = Path.Combine(AppHttpContext.WebRootPath, "sysplat", "dataget", "files", fname);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "x");
            TestHost.Sql("insert into bs_vouchfiles (id, cvoucherno, cvoucherid, cfilename) values ('" + fileid + "','vt_vo','" + fileid + "','" + fname + "')").Close();
            var r = await Save(cmd, "vt_vo", Head("", code, 1m), Body(new object[] { "", "A", 1m, null }, new object[] { "", "B", 1m, null }), null, fileid);
            // The flow rows reuse fileid as their ids, and flowdetail's cversion links back to the
            // instance.
            TestHost.Sql("insert into bs_flowinstance values ('" + fileid + "','vt_vo','" + r.KeyID + "','" + fileid + "'); insert into bs_flowdetail values ('" + fileid + "','" + fileid + "')").Close();
            var d = await NewSave().DeleteVoucher(cmd, "vt_vo", r.KeyID);
            Assert.True(d.Suc, d.Message);
            // "@k" is replaced as text with the quoted key before the query runs.
            Assert.Equal(new[] { "0:0:0:0:0" }, Rows(cmd, ("select (select count(*) from vt_vo where id=@k), (select count(*) from vt_vos where vt_vos_id=@k), (select count(*) from bs_vouchfiles where cvoucherid=@k), "
                + "(select count(*) from bs_flowinstance where cvoucherid=@k), (select count(*) from bs_flowdetail where cversion='" + fileid + "')").Replace("@k", "'" + r.KeyID + "'")));
            Assert.False(File.Exists(path));
            Assert.Equal(new[] { ",删除单据,单据号:" + code }, Rows(cmd, "select cmemo from bs_volog where cvoucherid='" + r.KeyID + "' and ctype='delete'"));
            // A delete that fails after the attachments keeps their files.
            File.WriteAllText(path, "x");
            TestHost.Sql("insert into bs_vouchfiles (id, cvoucherno, cvoucherid, cfilename) values ('" + fileid + "','vt_voafd','" + fileid + "','" + fname + "')").Close();
            r = await Save(cmd, "vt_voafd", Head("", code, 1m), Body(), null, fileid);
            // vt_voafd's after-delete procedure does not exist, so this delete is expected to fail
            // after reaching the attachments.
            Assert.False((await NewSave().DeleteVoucher(cmd, "vt_voafd", r.KeyID)).Suc);
            Assert.True(File.Exists(path));
            cmd.Close();
        }

        [Fact]
        public async Task DeleteReadsTheModelThatTheVoucherNamesAsTheSaveDoes()
        {
            string src = Guid.NewGuid().ToString();
            // The source row starts with iqtydone 5; after the delete the test expects it to read
            // "" (null).
            var cmd = TestHost.Sql("insert into vt_srcs values ('" + src + "', 5)");
            var r = await Save(cmd, "vt_vo2", Head("", Code(), 1m), Body(new object[] { "", "A", 1m, src }));
            Assert.True(r.Suc, r.Message);
            var d = await NewSave().DeleteVoucher(cmd, "vt_vo2", r.KeyID);
            Assert.True(d.Suc, d.Message);
            Assert.Empty(Rows(cmd, "select id from vt_vo where id='" + r.KeyID + "' union all select cinv from vt_vos where vt_vos_id='" + r.KeyID + "'"));
            Assert.Equal(new[] { "" }, Rows(cmd, "select iqtydone from vt_srcs where vt_srcs_autoid='" + src + "'"));
            cmd.Close();
        }

        [Fact]
        public async Task VirtualDeleteMarksTheRowAndFillsTheRecycleBin()
        {
            var cmd = new FocusDBCommand();
            string code = Code();
            var r = await Save(cmd, "vt_vodel", Head("", code, 12.5m), Body(new object[] { "", "A", 1m, null }));
            var d = await NewSave().DeleteVoucher(cmd, "vt_vodel", r.KeyID);
            Assert.True(d.Suc, d.Message);
            // Virtual delete sets bsysdel to '1' and leaves the body row in place, as the count of
            // 1 shows.
            Assert.Equal(new[] { "1:1" }, Rows(cmd, "select bsysdel, (select count(*) from vt_vos where vt_vos_id=id) from vt_vo where id='" + r.KeyID + "'"));
            // cdes fills the bs_flow template with ccode and imoney; imoney shows two digits from
            // bs_voucheritems, so 12.5 reads "12.50".
            Assert.Equal(new[] { "vt_vodel:测试单:vt_user:测试员:单号" + code + " 金额12.50" }, Rows(cmd, "select cvoucherno, ctitle, cdeloper, cdelopername, cdes from bs_recycle where cvoucherid='" + r.KeyID + "'"));
            cmd.Close();
        }

        [Fact]
        public async Task DeleteRefusedByACheckTableRollsBack()
        {
            var cmd = new FocusDBCommand();
            var r = await Save(cmd, "vt_vochk", Head("", Code(), 1m), Body(new object[] { "", "A", 1m, null }));
            TestHost.Sql("insert into vt_voref values ('REF1','" + r.KeyID + "')").Close();
            var d = await NewSave().DeleteVoucher(cmd, "vt_vochk", r.KeyID);
            // The check-table message fills {cref} from the referencing vt_voref row.
            Assert.Equal("False:单据已被REF1引用", d.Suc + ":" + d.Message);
            Assert.Null(cmd.Transaction);
            Assert.Equal(new[] { "1:0" }, Rows(cmd, "select count(*), (select count(*) from vt_proclog where ckeyid=id) from vt_vo where id='" + r.KeyID + "'"));
            TestHost.Sql("delete from vt_voref where csrcid='" + r.KeyID + "'").Close();
            Assert.True((await NewSave().DeleteVoucher(cmd, "vt_vochk", r.KeyID)).Suc);
            // Once the reference is removed, the before-delete procedure logs exactly once, with
            // no state.
            Assert.Equal(new[] { "beforedel:vt_vochk" }, Rows(cmd, "select cname, cvoucherno from vt_proclog where ckeyid='" + r.KeyID + "'"));
            cmd.Close();
        }

        [Fact]
        public async Task BackWriteSumsTheRowsIntoTheSourceTable()
        {
            var cmd = new FocusDBCommand();
            // The source key contains a quote; srcsql doubles it to make a valid SQL literal.
            string src = "o'" + Guid.NewGuid(), srcsql = "'" + src.Replace("'", "''") + "'";
            TestHost.Sql("insert into vt_srcs values (" + srcsql + ", null)").Close();
            var a = await Save(cmd, "vt_vobw", Head("", Code(), 1m), Body(new object[] { "", "A", 3m, src }));
            await Save(cmd, "vt_vobw", Head("", Code(), 1m), Body(new object[] { "", "A", 4m, src }));
            // A table prefix (here the database's own name) names the tables and not their columns.
            cmd.TablePre = Rows(cmd, "select database()")[0] + ".";
            // The test expects the source to hold 3 + 4 = 7, the sum over both vouchers that point
            // at it.
            await NewSave().BackWriteTable(cmd, "vt_vobw", a.KeyID, true);
            cmd.TablePre = "";
            Assert.Equal(new[] { "7" }, Rows(cmd, "select iqtydone from vt_srcs where vt_srcs_autoid=" + srcsql));
            Assert.True((await NewSave().DeleteVoucher(cmd, "vt_vobw", a.KeyID)).Suc);
            // Deleting the 3-unit voucher leaves only the other voucher's 4.
            Assert.Equal(new[] { "4" }, Rows(cmd, "select iqtydone from vt_srcs where vt_srcs_autoid=" + srcsql));
            cmd.Close();
        }

        [Fact]
        public async Task VouchCodeCountsUpThroughRedisAndFromPBFlow()
        {
            var vs = NewSave();
            var cmd = new FocusDBCommand();
            // The Redis counter key is built from the voucher number, the year plus department D1
            // and the type id; clearing it first starts the count from pb_flow.
            string auto = DateTime.Now.Year + "D1", key = "focuscoding_vt$no_" + auto + "_vt_ty1";
            await RedisCacheHelper.Instance.DeleteAsync(key);
            var head = Head("", "x", 1m);
            // A call with true must not use up a number: the next false call still gets 001, and
            // the one after gets 002.
            Assert.Equal("VT" + auto + "001", await vs.GetVouchCode(head, "vt_no", true, "vt_ty1", cmd));
            Assert.Equal("VT" + auto + "001", await vs.GetVouchCode(head, "vt_no", false, "vt_ty1", cmd));
            Assert.Equal("VT" + auto + "002", await vs.GetVouchCode(head, "vt_no", false, "vt_ty1", cmd));
            await RedisCacheHelper.Instance.DeleteAsync(key);
            // With the Redis key gone, counting resumes from pb_flow and gives 003 rather than
            // 001.
            Assert.Equal("VT" + auto + "003", await vs.GetVouchCode(head, "vt_no", false, "vt_ty1", cmd));
            await RedisCacheHelper.Instance.DeleteAsync(key);
            TestHost.Sql("update pb_flow set iflow=41 where cvoucherno='vt_no'").Close();
            // After pb_flow is set to 41, both the true and the false call return 042.
            Assert.Equal("VT" + auto + "042", await vs.GetVouchCode(head, "vt_no", true, "vt_ty1", cmd));
            Assert.Equal("VT" + auto + "042", await vs.GetVouchCode(head, "vt_no", false, "vt_ty1", cmd));
            await RedisCacheHelper.Instance.DeleteAsync(key);
            TestHost.Sql("update pb_flow set iflow=999 where cvoucherno='vt_no'").Close();
            // From 999 the next serial, 1000, no longer fits the three-digit serials seen above,
            // so the call throws.
            var ex = await Assert.ThrowsAsync<Exception>(() => vs.GetVouchCode(head, "vt_no", false, "vt_ty1", cmd));
            Assert.Equal("单据编号流水长度不足", ex.Message);
            await RedisCacheHelper.Instance.DeleteAsync(key);
            // An empty department gives "**" where the department segment would go.
            Assert.Equal("VT" + DateTime.Now.Year + "**001", await vs.GetVouchCode(Head("", "x", 1m, "", ""), "vt_no", true, "vt_ty1", cmd));
            // vt_ty2 exists but is not auto-coded and returns ""; an unknown type id returns null.
            Assert.Equal("", await vs.GetVouchCode(head, "vt_no", false, "vt_ty2", cmd));
            Assert.Null(await vs.GetVouchCode(head, "vt_no", false, "vt_tyx", cmd));
            cmd.Close();
        }

        [Fact]
        public async Task AutoCodeAndCodeRuleLevels()
        {
            var vs = NewSave();
            var cmd = new FocusDBCommand();
            Assert.True(await vs.IsAutoCode(cmd, "vt_no", "vt_ty1"));
            Assert.False(await vs.IsAutoCode(cmd, "vt_no", "vt_ty2"));
            Assert.False(await vs.IsAutoCode(cmd, "vt_no", "vt_tyx"));
            // For vt_ty2 an empty code is refused, "012" breaks the rule, and "0301" is refused
            // because "03" is not in vt_cls. "01", "0103" (parent "01") and "01020003" (parent
            // "0102") pass.
            Assert.Equal("单据编号不能为空", (await Assert.ThrowsAsync<Exception>(() => vs.CheckCodeRule(cmd, "vt_no", "vt_ty2", "", "vt_cls"))).Message);
            Assert.Equal("单据编号规则不合法", (await Assert.ThrowsAsync<Exception>(() => vs.CheckCodeRule(cmd, "vt_no", "vt_ty2", "012", "vt_cls"))).Message);
            Assert.Equal("单据编号规则不合法,上级编号不存在", (await Assert.ThrowsAsync<Exception>(() => vs.CheckCodeRule(cmd, "vt_no", "vt_ty2", "0301", "vt_cls"))).Message);
            await vs.CheckCodeRule(cmd, "vt_no", "vt_ty2", "01", "vt_cls");
            await vs.CheckCodeRule(cmd, "vt_no", "vt_ty2", "0103", "vt_cls");
            await vs.CheckCodeRule(cmd, "vt_no", "vt_ty2", "01020003", "vt_cls");
            // vt_ty1 is auto-coded, so an empty code passes the rule check.
            await vs.CheckCodeRule(cmd, "vt_no", "vt_ty1", "", "vt_cls");
            cmd.Close();
        }
    }
}
