/*
 * Tests for the plugin layer. Manager.CallPlugin reads a bs_plugin row and its bs_pluginpara
 * parameters and runs it as a stored procedure, an assembly class, a web API or web-service call,
 * a K3 operation or a U8 import. VoucherPlugin runs the plugins attached to a voucher action,
 * ordered by sort number. The constructor creates the fp_ tables and procedures the plugins call,
 * empties every fp_ definition and log row and reloads the source data. Helpers add plugins, a
 * two-table data set and the U8 interface definitions. A loopback HttpListener, started once per
 * process on first use, answers and records each request so the web plugins' requests can be
 * checked.
 */
using Focus.DBFactory;
using Focus.Entity;
using Focus.Plugins;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace Focus.Tests
{
    /// <summary>
    /// The assembly plugin of the tests: answers what it was given and records the voucher events.
    /// </summary>
    public class FpPlugin : IPlugin, IBeforVoucherSave, IAfterVoucherSave, IBeforeButtonClick, IAfterButtonClick, IVoucherApprovaled1, IVoucherApprovalPassed, IBeforeVoucherCommit
    {
        /// <summary>
        /// Static and shared by all tests. The tests that read it clear it first.
        /// </summary>
        public static List<string> Calls = new List<string>();

        /// <summary>
        /// args[0] is the plugin row, args[1] the data-set tables and args[2] the parameter values.
        /// The reply joins the code, the command text, each table name with * for the main one and
        /// its row count, and the values. For fp_assm on k1 this gives
        /// fp_assm||head*1,lines2|1,fp_user.
        /// </summary>
        public string ExcutePlugin(FocusDBCommand cmd, object[] args)
        {
            var ds = (List<PluginDataItem>)args[1];
            return ((bs_plugin)args[0]).ccode + "|" + cmd.CommandText + "|" + string.Join(",", ds.Select(d => d.TableName + (d.IsMain ? "*" : "") + d.Data.Rows.Count)) + "|" + string.Join(",", (List<string>)args[2]);
        }

        /// <summary>
        /// Each event handler below adds one line to Calls, whose wording the action test compares
        /// in order.
        /// </summary>
        public void BeforVoucherSave(ref string keyid, string voucherno, DataTable dthead, DataTable[] dtbody, BillState state, FocusDBCommand cmd) { Calls.Add($"beforesave {keyid} {voucherno} {state}"); }
        public void AfterVoucherSave(ref string keyid, string voucherno, DataTable dthead, DataTable[] dtbody, BillState state, FocusDBCommand cmd) { Calls.Add($"aftersave {keyid} {voucherno} {state}"); }
        public void BeforeButtonClick(string buttonname, string keyid, string voucherno, FocusDBCommand cmd) { Calls.Add($"before {buttonname} {keyid}"); }
        public void AfterButtonClick(string buttonname, string keyid, string voucherno, FocusDBCommand cmd) { Calls.Add($"after {buttonname} {keyid}"); }
        public void VoucherApprovaled(FocusDBCommand cmd, string voucherno, string keyid, string version, string spstatus, string opercode, string spmemo, string nodeid) { Calls.Add($"node {keyid} {opercode} {nodeid}"); }
        public void VoucherApprovalPassed(FocusDBCommand cmd, string voucherno, string keyid, string version, string spstatus) { Calls.Add($"pass {keyid} {spstatus}"); }
        public void BeforeVoucherCommit(FocusDBCommand cmd, string voucherno, string keyid, string version, string spstatus, string opercode, string spmemo) { Calls.Add($"commit {keyid} {spmemo}"); }
    }

    public class PluginTests
    {
        /// <summary>
        /// Written by the listener loop and read by tests, so both sides lock it.
        /// </summary>
        static readonly List<string> Heard = new List<string>();
        /// <summary>
        /// Lazy starts the listener on the first read of Web, and only once for the whole process.
        /// </summary>
        static readonly Lazy<string> _web = new Lazy<string>(Listen);
        static string Web { get { return _web.Value; } }
        readonly FocusDBCommand cmd;
        /// <summary>
        /// The UserCode replaces {UserCode} in parameter values, giving fp_user.
        /// </summary>
        readonly UserInfo user = new UserInfo { UserCode = "fp_user" };

        public PluginTests()
        {
            var app = TestHost.App;
            cmd = new FocusDBCommand();
            // fp_plug_before answers bignore '1' only for key skip. fp_plug_after writes the code
            // with keyid/retkey. Key k1 has two line rows, and k2 has none.
            Sql("create table if not exists fp_plugout (ckind varchar(200), cval varchar(200));" +
                "create table if not exists fp_plugsrc (ckey varchar(200), cname varchar(200), ddate datetime, iqty decimal(18,2));" +
                "create table if not exists fp_plugline (ckey varchar(200), cinv varchar(200), iqty decimal(18,2));" +
                "create table if not exists fp_pzsrc (ckey varchar(200), ctype varchar(20), iyear int, iperiod int, ddate date, cmaker varchar(200), cdigest varchar(200), ccode varchar(200), md decimal(18,2), mc decimal(18,2));" +
                "create procedure if not exists fp_plug_prod(in ccode varchar(200), in cval varchar(200)) insert into fp_plugout values (ccode, cval);" +
                "create procedure if not exists fp_plug_before(in code varchar(200), in keyid varchar(200)) select if(keyid = 'skip', '1', '0') as bignore;" +
                "create procedure if not exists fp_plug_ds(in keyid varchar(200)) select * from fp_plugsrc where ckey = keyid;" +
                "create procedure if not exists fp_plug_after(in retkey varchar(200), in code varchar(200), in keyid varchar(200)) insert into fp_plugout values (code, concat(keyid, '/', retkey));" +
                "delete from fp_plugout; delete from bs_plugin where id like 'fp_%'; delete from bs_pluginpara where id like 'fp_%';" +
                "delete from bs_pluginds where id like 'fp_%'; delete from bs_plugindsdata where id like 'fp_%';" +
                "delete from bs_voucherplugin where id like 'fp_%'; delete from bs_voucherpluginc where id like 'fp_%';" +
                "delete from bs_interfacem where id like 'fp_%'; delete from bs_interfacec where id like 'fp_%'; delete from bs_ufinterface where id like 'fp_%';" +
                "delete from bs_pzinterface where id like 'fp_%'; delete from bs_pzinterface1 where id like 'fp_%'; delete from bs_pzinterface2 where id like 'fp_%';" +
                "delete from bs_votranslog where ctaskcode like 'fp_%'; delete from bs_pztranslog where ctaskcode like 'fp_%'; delete from pb_log where cmessage like '接口编号fp_%';" +
                "delete from fp_plugsrc; insert into fp_plugsrc values ('k1', 'Alpha', '2024-03-07 14:05:00', 1), ('k2', 'Beta', null, 2);" +
                "delete from fp_plugline; insert into fp_plugline values ('k1', 'INV1', 1), ('k1', 'INV2', 2.5)");
        }

        /// <summary>
        /// A web server of the test on a free port: /ws/... answers the posted xml inside an echo
        /// element, anything else answers "method url body".
        /// </summary>
        static string Listen()
        {
            // Binding port 0 lets the system pick a free port, which is read and released for the
            // HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(async () =>
            {
                // Serves requests one at a time for as long as the process runs.
                while (true)
                {
                    var c = await listener.GetContextAsync();
                    string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                    string path = c.Request.Url.AbsolutePath;
                    // For a GET with no body the text ends with a space, which Trim removes,
                    // leaving for example "GET /api/vp?&k=fp_user".
                    string text = path.StartsWith("/ws/") ? $"<echo path=\"{path}\">{body}</echo>" : $"{c.Request.HttpMethod} {c.Request.RawUrl} {body}".Trim();
                    lock (Heard) { Heard.Add(text); }
                    byte[] b = Encoding.UTF8.GetBytes(text);
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            });
            return url;
        }

        void Sql(string sql)
        {
            TestHost.Sql(sql, cmd);
        }

        string[] Rows(string sql)
        {
            return TestHost.Column(cmd, sql);
        }

        string[] Out()
        {
            return Rows("select concat(ckind, ':', cval) from fp_plugout order by 1");
        }

        /// <summary>
        /// Adds the plugin and its parameters "name=value", or "name=js:script" for a scripted one.
        /// </summary>
        async Task Add(bs_plugin p, params string[] paras)
        {
            // The plugin's id is its code, and parameter rows take ids code_0, code_1 and so on,
            // with isortno keeping the given order.
            p.id = p.ccode;
            await cmd.InsertAsync(p);
            for (int i = 0; i < paras.Length; i++)
            {
                // Splits at the first '=', so "q=a&b=c#d e" gives name q and value "a&b=c#d e".
                string name = paras[i].Substring(0, paras[i].IndexOf('=')), value = paras[i].Substring(name.Length + 1);
                bool script = value.StartsWith("js:");
                // A js: value goes into cvalscript without the prefix and leaves cparavalue null.
                await cmd.InsertAsync(new bs_pluginpara { id = p.id + "_" + i, bs_pluginpara_id = p.id, cparaname = name, isortno = i, bscript = script ? "1" : "0", cparavalue = script ? null : value, cvalscript = script ? value.Substring(3) : null });
            }
        }

        /// <summary>
        /// Data set fp_ds: the main table head (quoted key marker) and the table lines (bare marker).
        /// </summary>
        void DataSet()
        {
            // With key k1, head returns one row and lines two. The bare marker in lines still
            // finds the k1 rows in the assembly test.
            Sql("insert into bs_pluginds (id, cconncode, cdscode) values ('fp_ds', '', 'fp_ds');" +
                "insert into bs_plugindsdata (id, cdsid, cdsdatacode, ccmdtype, csql, ckeyparaname, bmain) values" +
                " ('fp_ds1', 'fp_ds', 'head', 'sql', 'select * from fp_plugsrc where ckey=''{keyid}''', 'keyid', '1')," +
                " ('fp_ds2', 'fp_ds', 'lines', 'sql', 'select * from fp_plugline where ckey={keyid}', 'keyid', '0')");
        }

        void U8Document()
        {
            // Head fields cname and ddate fill name and date in the template's header. Body fields
            // cinv and iqty fill inventory and quantity in one entry per line row. The two bhead
            // markers tell head from body.
            Sql("insert into bs_interfacem (id, ccode, csysid, cvocode, csql, cmainkey, cbodysql, coutkey, cheadpath, cbodypath, cu8ip) values" +
                " ('fp_u8doc', 'fp_u8doc', 'fp999', 'fp_order', 'select * from fp_plugsrc', 'ckey', 'select * from fp_plugline', 'ckey', 'ufinterface/order/header', 'ufinterface/order/body', '127.0.0.1:5099');" +
                "insert into bs_interfacec (id, bs_interfacec_id, bhead, cdatafield, ctodatafield) values ('fp_c1', 'fp_u8doc', '是', 'cname', 'name'), ('fp_c2', 'fp_u8doc', '是', 'ddate', 'date'), ('fp_c3', 'fp_u8doc', '否', 'cinv', 'inventory'), ('fp_c4', 'fp_u8doc', '否', 'iqty', 'quantity');" +
                "insert into bs_ufinterface (id, cvocode, ctemplate) values ('fp_order', 'fp_order', '<?xml version=\"1.0\" encoding=\"gb2312\"?><ufinterface roottag=\"order\" proc=\"\" receiver=\"\" sender=\"\" codeexchanged=\"\"><order><header><name/><date/></header><body><entry><inventory/><quantity/></entry></body></order></ufinterface>')");
        }

        void U8Voucher()
        {
            // One debit row and one credit row of voucher v1. cmaker also fills the personnel_id
            // auxiliary item of each entry.
            Sql("delete from fp_pzsrc; insert into fp_pzsrc values ('v1', '记', 2024, 3, '2024-03-07', 'fp_maker', '收款', '1002', 100, null), ('v1', '记', 2024, 3, '2024-03-07', 'fp_maker', '收款', '1122', null, 100);" +
                "insert into bs_pzinterface (id, ccode, csysid, csql, cmainkey, cu8ip, cvotypefield, cyearfield, cperiodfield, cdatefield, centerfield) values ('fp_pz', 'fp_pz', 'fp999', 'select * from fp_pzsrc', 'ckey', '127.0.0.1:5099', 'ctype', 'iyear', 'iperiod', 'ddate', 'cmaker');" +
                "insert into bs_pzinterface2 (id, bs_pzinterface2_id, cfrommx, ctomx) values ('fp_m1', 'fp_pz', 'cdigest', 'abstract'), ('fp_m2', 'fp_pz', 'ccode', 'account_code'), ('fp_m3', 'fp_pz', 'md', 'natural_debit_currency'), ('fp_m4', 'fp_pz', 'mc', 'natural_credit_currency');" +
                "insert into bs_pzinterface1 (id, bs_pzinterface1_id, cfromfz, ctofz) values ('fp_f1', 'fp_pz', 'cmaker', 'personnel_id');" +
                "insert into bs_ufinterface (id, cvocode, ctemplate) values ('fp_voucher', 'Voucher', '<ufinterface roottag=\"voucher\" proc=\"\" renewproofno=\"\" receiver=\"\" sender=\"\" codeexchanged=\"\"><voucher><voucher_head><voucher_type/><fiscal_year/><accounting_period/><date/><enter/><voucher_making_system/></voucher_head><voucher_body><entry><abstract/><account_code/><natural_debit_currency/><natural_credit_currency/><auxiliary_accounting><item name=\"personnel_id\"/></auxiliary_accounting></entry></voucher_body></voucher></ufinterface>')");
        }

        [Fact]
        public async Task ProdPluginCallsItsProcedureWithComputedParameters()
        {
            await Add(new bs_plugin { ccode = "fp_prod", cplugintype = "prod", cprodname = "fp_plug_prod", cdsid = "fp_ds" }, "ccode=p1", "cval={UserCode}-x");
            DataSet();
            // Parameters go to the procedure in sort order, with {UserCode}-x becoming fp_user-x.
            var r = await new Manager(cmd, user).CallPlugin("fp_prod", "k1");
            Assert.True(r.bsuc, r.msg);
            Assert.Equal(new[] { "p1:fp_user-x" }, Out());
            // After the call the shared command is back to CommandType.Text.
            Assert.Equal(CommandType.Text, cmd.CommandType);
            // A failing procedure leaves the shared command reset too.
            await Add(new bs_plugin { ccode = "fp_prodx", cplugintype = "prod", cprodname = "fp_plug_none" }, "ccode=p2");
            Assert.False((await new Manager(cmd, user).CallPlugin("fp_prodx", "k1")).bsuc);
            Assert.Equal(CommandType.Text, cmd.CommandType);
            Assert.Equal(new[] { "p1:fp_user-x" }, Out());
        }

        [Fact]
        public async Task BeforeProcedureAnsweringIgnoreOrAMissingDefinitionStopsThePlugin()
        {
            await Add(new bs_plugin { ccode = "fp_prod", cplugintype = "prod", cprodname = "fp_plug_prod", cbeforeprod = "fp_plug_before", cafterprod = "fp_plug_after" }, "ccode=p1", "cval=v");
            var m = new Manager(cmd, user);
            // The before procedure answers bignore '1' for key skip. The plugin reports success
            // without running the main or after procedure.
            Assert.True((await m.CallPlugin("fp_prod", "skip")).bsuc);
            Assert.Empty(Out());
            Assert.True((await m.CallPlugin("fp_prod", "go")).bsuc);
            // With key go, the after procedure gets an empty retkey, and the main procedure writes
            // p1:v.
            Assert.Equal(new[] { "fp_prod:go/", "p1:v" }, Out());
            var none = await m.CallPlugin("fp_none", "go");
            Assert.False(none.bsuc);
            Assert.Equal("插件定义不存在", none.msg);
        }

        [Fact]
        public async Task AssemblyPluginGetsItsDefinitionDataAndParameters()
        {
            DataSet();
            // The lower-case {usercode} is also replaced.
            await Add(new bs_plugin { ccode = "fp_assm", cplugintype = "assm", cdllname = "Focus.Tests", cclassname = typeof(FpPlugin).FullName, cdsid = "fp_ds" }, "a=1", "u={usercode}");
            var r = await new Manager(cmd, user).CallPlugin("fp_assm", "k1");
            Assert.True(r.bsuc, r.msg);
            // The command text is empty when the class is called, and head is the main table with
            // one row.
            Assert.Equal("fp_assm||head*1,lines2|1,fp_user", r.result);
            // A data-set item defined as a stored procedure is called as one.
            Sql("insert into bs_pluginds (id, cconncode, cdscode) values ('fp_dsp', '', 'fp_dsp');" +
                "insert into bs_plugindsdata (id, cdsid, cdsdatacode, ccmdtype, cprocedure, ckeyparaname, bmain) values ('fp_dsp1', 'fp_dsp', 'head', 'prod', 'fp_plug_ds', 'keyid', '1')");
            await Add(new bs_plugin { ccode = "fp_assmp", cplugintype = "assm", cdllname = "Focus.Tests", cclassname = typeof(FpPlugin).FullName, cdsid = "fp_dsp" });
            r = await new Manager(cmd, user).CallPlugin("fp_assmp", "k1");
            Assert.True(r.bsuc, r.msg);
            // The procedure returns one row for k1. The plugin has no parameters, so the reply
            // ends with an empty list after the last bar.
            Assert.Equal("fp_assmp||head*1|", r.result);
        }

        [Fact]
        public async Task WebApiPluginSendsFixedAndUserValuesByGetOrFormPost()
        {
            await Add(new bs_plugin { ccode = "fp_get", cplugintype = "wapi", cmethod = "get", cweburl = Web + "api/get" }, "a=1", "q=a&b=c#d e", "u={UserCode}");
            await Add(new bs_plugin { ccode = "fp_post", cplugintype = "wapi", cmethod = "post", cweburl = Web + "api/post" }, "a=1 2", "u={UserCode}");
            var m = new Manager(cmd, user);
            // GET adds the parameters after "?&" with each value URL-encoded: "a&b=c#d e" is sent
            // as a%26b%3Dc%23d+e.
            Assert.Equal("GET /api/get?&a=1&q=a%26b%3Dc%23d+e&u=fp_user", (await m.CallPlugin("fp_get", "")).result);
            // POST sends the parameters as a form body, with the space encoded as +.
            Assert.Equal("POST /api/post a=1+2&u=fp_user", (await m.CallPlugin("fp_post", "")).result);
        }

        [Fact]
        public async Task WebServicePluginAnswersTheXmlReplyAsJsonAndRefusesAQueryUrl()
        {
            await Add(new bs_plugin { ccode = "fp_ws", cplugintype = "wsrv", cwsurl = Web + "WS", cwsmethod = "Add" }, "a=1", "u={UserCode}");
            await Add(new bs_plugin { ccode = "fp_wsq", cplugintype = "wsrv", cwsurl = Web + "ws?wsdl", cwsmethod = "add" });
            var m = new Manager(cmd, user);
            // The posted parameters arrive as an xml element with one child per parameter. The xml
            // reply comes back as JSON, with attributes prefixed by @.
            Assert.Equal("{\"echo\":{\"@path\":\"/ws/Add\",\"xml\":{\"a\":\"1\",\"u\":\"fp_user\"}}}", (await m.CallPlugin("fp_ws", "")).result);
            var q = await m.CallPlugin("fp_wsq", "");
            Assert.False(q.bsuc);
            // A service address that carries a query string is refused before any request is sent.
            Assert.Equal("web服务地址不合法", q.msg);
        }

        [Fact]
        public async Task K3PluginRunsEachOperationOnTheServer()
        {
            // A bill number unique to this run keeps bills left on the server by earlier runs out
            // of the query result.
            string no = "FP-" + Guid.NewGuid().ToString("N").Substring(0, 8), one = "{\"Numbers\":[\"" + no + "-1\"]}";
            var steps = new[] { "save={\"Model\":{\"FBillNo\":\"" + no + "-1\"}}", "batchsave={\"Model\":[{\"FBillNo\":\"" + no + "-2\"},{\"FBillNo\":\"" + no + "-3\"}]}",
                "submit=" + one, "very=" + one, "unvery=" + one, "unsubmit=" + one, "push=" + one, "cacel=" + one, "close=" + one, "unclose=" + one, "del=" + one,
                "query={\"FormId\":\"SAL_SaleOrder\",\"FieldKeys\":\"FBillNo\",\"FilterString\":\"" + no + "-1," + no + "-2," + no + "-3\"}", "save={}", "fp_nope=" + one };
            // This Manager has no user.
            var m = new Manager(cmd);
            var msgs = new List<string>();
            Common.OperationMsg r = null;
            for (int i = 0; i < steps.Length; i++)
            {
                string type = steps[i].Substring(0, steps[i].IndexOf('='));
                // Each step becomes its own plugin whose single data parameter holds the JSON
                // after the '='.
                await Add(new bs_plugin { ccode = "fp_k3" + i, cplugintype = "k3", ck3_type = type, ck3formid = "SAL_SaleOrder", ck3_acctid = "fp", ck3_serverurl = "http://127.0.0.1:5099" }, "data" + steps[i].Substring(type.Length));
                r = await m.CallPlugin("fp_k3" + i, "");
                msgs.Add(type + ":" + (r.bsuc ? "ok" : r.msg));
                if (type == "query")
                {
                    // The del step removed bill -1, so the query returns only -2 and -3.
                    Assert.Equal(new[] { no + "-2", no + "-3" }, ((List<Dictionary<string, object>>)r.result).Select(a => a["FBillNo"].ToString()));
                }
            }
            // The first twelve steps succeed. The empty save returns the server's error text, and
            // an unknown operation type returns the call-exception message.
            Assert.Equal(steps.Take(12).Select(s => s.Substring(0, s.IndexOf('=')) + ":ok").Concat(new[] { "save:错误代码:500错误说明:Model:没有单据数据Model", "fp_nope:保存接口，调用异常" }), msgs);
        }

        [Fact]
        public async Task U8DocumentPluginImportsThroughEaiAndLogsTheKey()
        {
            U8Document();
            await Add(new bs_plugin { ccode = "fp_u8doc", cplugintype = "u8", u8transtype = "voucher", ceaicode = "fp_u8doc" });
            var r = await new Manager(cmd).CallPlugin("fp_u8doc", "k1");
            Assert.True(r.bsuc, r.msg);
            // The plugin's result is the U8 code recorded in bs_votranslog for this task and key.
            Assert.Equal(new[] { r.result.ToString() }, Rows("select cufcode from bs_votranslog where ctaskcode = 'fp_u8doc' and ckey = 'k1'"));
            Assert.Equal(new[] { "U8单据接口" }, Rows("select copercode from pb_log where cmessage like '接口编号fp_u8doc;主键 k1;%'"));
        }

        [Fact]
        public void U8DocumentXmlCarriesTheHeadAndEachBodyRowAndAnEmptyBodyIsRefused()
        {
            U8Document();
            var t = new UFDataTrans();
            // TransData returns an array whose first item is "1" on success, and TransXml then
            // holds the xml that was built.
            Assert.Equal("1", t.TransData("k1", "fp_u8doc", cmd)[0]);
            var x = XDocument.Parse(t.TransXml).Root;
            Assert.Equal("fp999|add", x.Attribute("sender").Value + "|" + x.Attribute("proc").Value);
            // The date is written with seconds.
            Assert.Equal("Alpha|2024-03-07 14:05:00", string.Join("|", x.Element("order").Element("header").Elements().Select(e => e.Value)));
            // One body element per line row, with quantities at two decimals: 1 becomes 1.00 and
            // 2.5 becomes 2.50.
            Assert.Equal(new[] { "INV1|1.00", "INV2|2.50" }, x.Element("order").Element("body").Elements().Select(e => string.Join("|", e.Elements().Select(c => c.Value))));
            // Key k2 has no line rows, so the import is refused with a message, no transfer is
            // logged and pb_log records the returned value.
            Assert.Equal(new[] { "0", "单据没有表体行" }, new UFDataTrans().TransData("k2", "fp_u8doc", cmd));
            Assert.Empty(Rows("select ckey from bs_votranslog where ctaskcode = 'fp_u8doc' and ckey = 'k2'"));
            Assert.Single(Rows("select id from pb_log where cmessage like '接口编号fp_u8doc;主键 k2;返回值 %'"));
        }

        [Fact]
        public async Task U8VoucherPluginImportsThroughEaiAndHandsTheNumberToTheAfterProcedures()
        {
            U8Voucher();
            await Add(new bs_plugin { ccode = "fp_pz", cplugintype = "u8", u8transtype = "pz", ceaicode = "fp_pz", cafterprod = "fp_plug_after", cafterprod1 = "fp_plug_after" });
            // Opens a transaction on the shared command, so the plugin and cafterprod1 run inside
            // it.
            cmd.BeginTransAction();
            var r = await new Manager(cmd).CallPlugin("fp_pz", "v1");
            // The logs and the output table are read while the transaction is still open.
            string[] log = Rows("select concat(cpzno, '|', csign, '|', iperiod, '|', iyear) from bs_pztranslog where ctaskcode = 'fp_pz' and ckey = 'v1'"),
                sent = Rows("select copercode from pb_log where cmessage like '接口编号fp_pz;主键 v1;%'"), inside = Out();
            // cafterprod1 writes inside the caller's transaction and goes back with it; cafterprod's
            // own connection commits.
            cmd.Transaction.Rollback();
            Assert.True(r.bsuc, r.msg);
            string no = r.result.ToString();
            Assert.Equal(new[] { no + "|记|3|2024" }, log);
            Assert.Equal(new[] { "凭证接口" }, sent);
            Assert.Equal(new[] { "fp_pz:v1/" + no }, inside);
            Assert.Equal(new[] { "fp_pz:v1/" + no }, Out());
        }

        [Fact]
        public void U8VoucherXmlHasAnEntryPerSourceRowAndAnUnknownTaskIsLogged()
        {
            U8Voucher();
            var t = new PZTrans();
            var ret = t.TransData("v1", "fp_pz", cmd);
            // Items 2 and 3 of the result are the period and the voucher type.
            Assert.Equal(new[] { "3", "记" }, ret.Skip(2));
            var v = XDocument.Parse(t.TransXml).Root.Element("voucher");
            Assert.Equal("记|2024|3|2024-03-07|fp_maker|GL", string.Join("|", v.Element("voucher_head").Elements().Select(e => e.Value)));
            // One entry per source row. A null amount leaves its element empty, and the cmaker
            // value fills the auxiliary item.
            Assert.Equal(new[] { "收款|1002|100.00||fp_maker", "收款|1122||100.00|fp_maker" }, v.Element("voucher_body").Elements().Select(e => string.Join("|", e.Elements().Select(c => c.Value))));
            // An unknown task returns "0" and writes a pb_log row whose copercode holds the error
            // text.
            Assert.Equal("0", new PZTrans().TransData("v1", "fp_nopz", cmd)[0]);
            Assert.Equal(new[] { "凭证接口调用异常" }, Rows("select copercode from pb_log where cmessage like '接口编号fp_nopz;%'"));
        }

        [Fact]
        public async Task VoucherPluginRunsTheActionStepsInOrderUntilOneFails()
        {
            // Steps are inserted out of order. The run follows isortno: fp_vother, fp_vprod,
            // fp_vget, fp_vbad, fp_vassm.
            Sql("insert into bs_voucherplugin (id, cvoucherno, ctype) values ('fp_vp', 'fp_vo', 'aftersave');" +
                "insert into bs_voucherpluginc (id, bs_voucherpluginc_id, cplugincode, isortno) values ('fp_vp0', 'fp_vp', 'fp_vother', 0), ('fp_vp4', 'fp_vp', 'fp_vassm', 4), ('fp_vp1', 'fp_vp', 'fp_vprod', 1), ('fp_vp3', 'fp_vp', 'fp_vbad', 3), ('fp_vp2', 'fp_vp', 'fp_vget', 2)");
            // This step's cprodtype is beforesave, so it does not run for the aftersave action and
            // writes no other:x row.
            await Add(new bs_plugin { ccode = "fp_vother", cplugintype = "prod", cprodtype = "beforesave", cprodname = "fp_plug_prod" }, "ccode=other", "cval=x");
            // With no parameters of its own, the procedure takes ccode and cval from
            // info.ProdParams.
            await Add(new bs_plugin { ccode = "fp_vprod", cplugintype = "prod", cprodtype = "aftersave", cprodname = "fp_plug_prod" });
            await Add(new bs_plugin { ccode = "fp_vget", cplugintype = "wapi", cweburl = Web + "api/vp" }, "k={UserCode}");
            await Add(new bs_plugin { ccode = "fp_vbad", cplugintype = "wsrv", cwsurl = Web + "ws?x" });
            await Add(new bs_plugin { ccode = "fp_vassm", cplugintype = "assm", cprodtype = "aftersave", cdllname = "Focus.Tests", cclassname = typeof(FpPlugin).FullName });
            FpPlugin.Calls.Clear();
            var info = new VoucherActionInfo { action = VoucherAction.aftersave, Voucherno = "fp_vo", KeyID = "k1" };
            info.ProdParams["ccode"] = "vp";
            info.ProdParams["cval"] = "k1";
            var ex = await Assert.ThrowsAsync<Exception>(() => new VoucherPlugin(cmd, user).PluginExcute(info));
            // The failing step throws with its code in brackets before the message, and no later
            // step runs.
            Assert.Equal("[fp_vbad]web服务地址不合法", ex.Message);
            Assert.Equal(new[] { "vp:k1" }, Out());
            lock (Heard) { Assert.Contains("GET /api/vp?&k=fp_user", Heard); }
            // The assembly step at sort number 4 never ran.
            Assert.Empty(FpPlugin.Calls);
        }

        [Fact]
        public async Task VoucherPluginCallsTheAssemblyStepThroughTheInterfaceOfEachAction()
        {
            FpPlugin.Calls.Clear();
            var actions = new[] { VoucherAction.beforesave, VoucherAction.aftersave, VoucherAction.beforecommit, VoucherAction.beforedel, VoucherAction.nodeapprove, VoucherAction.nodeapprovepass, VoucherAction.beforevery, VoucherAction.aftervery };
            foreach (var a in actions)
            {
                // The enum's number makes a distinct plugin code for each action.
                string id = "fp_a" + (int)a;
                Sql($"insert into bs_voucherplugin (id, cvoucherno, ctype) values ('{id}', 'fp_vo', '{a}'); insert into bs_voucherpluginc (id, bs_voucherpluginc_id, cplugincode, isortno) values ('{id}', '{id}', '{id}', 1)");
                await Add(new bs_plugin { ccode = id, cplugintype = "assm", cprodtype = a.ToString(), cdllname = "Focus.Tests", cclassname = typeof(FpPlugin).FullName });
                await new VoucherPlugin(cmd, user).PluginExcute(new VoucherActionInfo { action = a, Voucherno = "fp_vo", KeyID = "k1", VeryType = "very", OperCode = "fp_user", NodeID = "n1", SpStatus = "2", SpMemo = "memo", billstate = BillState.Edit });
            }
            // Delete and the two approval-check actions reach the button-click interfaces, with
            // button names delete and very. The node actions and beforecommit reach the approval
            // and commit interfaces.
            Assert.Equal(new[] { "beforesave k1 fp_vo Edit", "aftersave k1 fp_vo Edit", "commit k1 memo", "before delete k1", "node k1 fp_user n1", "pass k1 2", "before very k1", "after very k1" }, FpPlugin.Calls);
        }

        [V8Fact]
        public async Task ScriptedParametersAndTheAfterScriptDecideTheResultAndRetkey()
        {
            DataSet();
            await Add(new bs_plugin { ccode = "fp_js", cplugintype = "wapi", cweburl = Web + "api/js", cdsid = "fp_ds", cafterprod = "fp_plug_after",
                cafterscript = "return JSON.stringify({bsuc: true, msg: 'done', result: 'R-' + params.retData.result})" }, "n=js:return head.cname + '-' + lines.length + '-' + lines[1].cinv", "u={UserCode}");
            var r = await new Manager(cmd, user).CallPlugin("fp_js", "k1");
            Assert.True(r.bsuc, r.msg);
            Assert.Equal("done", r.msg);
            Assert.Equal("R-GET /api/js?&n=Alpha-2-INV2&u=fp_user", r.result);
            // The after procedure gets the after script's result as retkey.
            Assert.Equal(new[] { "fp_js:k1/R-GET /api/js?&n=Alpha-2-INV2&u=fp_user" }, Out());
        }
    }
}
