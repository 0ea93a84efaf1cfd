/*
 * Tests for the formula layer. FormulaCommon runs formulas defined in fx_formuladefm, whose
 * parameter fields are in fx_formuladefc, and offers query and date helpers to scripts.
 * ComputManager evaluates JavaScript through an engine and runs compute models stored in the
 * bs_computedef tables. The constructor creates the fp_ source and output tables and a procedure,
 * resets the fp_ formula, model and data rows, and deletes the cached focus_formula_ entries in
 * Redis so each formula is read from its rows. Tests share the cmd made in the constructor, and
 * xUnit builds a new instance for each test.
 */
using Focus.Cache;
using Focus.DBFactory;
using Focus.Formula;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

namespace Focus.Tests
{
    public class FormulaTests
    {
        readonly FocusDBCommand cmd;

        public FormulaTests()
        {
            var app = TestHost.App;
            cmd = new FocusDBCommand();
            // The field rows of fp_text are inserted b first, but a has the lower autoid.
            // Call("fp_text", "a", "b") gives a-b, so arguments bind in autoid order. The doubled
            // quotes keep {a} and {b} inside SQL string literals.
            Sql("create table if not exists fp_compsrc (cname varchar(200), cgroup varchar(200));" +
                "create table if not exists fp_compout (cid varchar(64) primary key, cgroup varchar(200), cfull varchar(200), ilen int, cnote varchar(200));" +
                "create procedure if not exists fp_fx_proc(in a varchar(200)) select concat('P:', a);" +
                "delete from fx_formuladefm where id like 'fp_%'; delete from fx_formuladefc where fx_formuladefc_id like 'fp_%';" +
                "insert into fx_formuladefm (id, cfxcode, ccmdtype, cusersql) values ('fp_text', 'fp_text', 'sql', 'select concat(''{a}'', ''-'', ''{b}'')'), ('fp_proc', 'fp_proc', 'proc', 'fp_fx_proc');" +
                "insert into fx_formuladefc (fx_formuladefc_autoid, fx_formuladefc_id, cdsfield) values (7702, 'fp_text', 'b'), (7701, 'fp_text', 'a'), (7703, 'fp_proc', 'a');" +
                "delete from bs_computedefm where id like 'fp_%'; delete from bs_computedefc where id like 'fp_%'; delete from bs_computedefpara where id like 'fp_%';" +
                "delete from fp_compsrc; insert into fp_compsrc values ('Ann', 'g1'), ('Cy', 'g2'), ('Bob', 'g1');" +
                "delete from fp_compout; insert into fp_compout (cid, cgroup) values ('old', 'g0')");
            foreach (string code in new[] { "fp_text", "fp_proc", "fp_none" })
            {
                // Drops cached definitions so that a formula left in the cache by earlier runs
                // cannot hide the rows just inserted.
                RedisCacheHelper.Instance.Delete("focus_formula_" + code);
            }
        }

        void Sql(string sql)
        {
            TestHost.Sql(sql, cmd);
        }

        string[] Rows(string sql)
        {
            return TestHost.Column(cmd, sql);
        }

        /// <summary>
        /// A model over fp_compsrc grouped by cgroup, writing cgroup, cfull (the given script) and
        /// ilen into fp_compout; the before SQL empties it, the after SQL notes the parameter tag.
        /// </summary>
        void Model(string code, string script)
        {
            // The script text has its quotes doubled to fit in the SQL literal. The ilen script
            // reads rowdata.cfull, the value computed for the same row by the cfull script.
            Sql("insert into bs_computedefm (id, ccompcode, csql, ctablename, ctablekey, ckeyrule, cthreadfield, cbeforesql, caftersql) values" +
                $" ('{code}', '{code}', 'select * from fp_compsrc', 'fp_compout', 'cid', 'guid', 'cgroup', 'delete from fp_compout', 'update fp_compout set cnote = ''after {{tag}}''');" +
                $"insert into bs_computedefpara (id, bs_computedefpara_id, cparaname) values ('{code}p', '{code}', 'tag');" +
                $"insert into bs_computedefc (id, bs_computedefc_id, cfieldname, cscript) values ('{code}1', '{code}', 'cgroup', 'return item.cgroup'), ('{code}2', '{code}', 'cfull', '{script.Replace("'", "''")}'), ('{code}3', '{code}', 'ilen', 'return rowdata.cfull.length')");
        }

        [Fact]
        public void CallRunsATextOrProcedureFormulaWithItsParameters()
        {
            var fc = new FormulaCommon { Command = cmd };
            // An argument holding an apostrophe comes through unchanged into the concatenated
            // text.
            Assert.Equal("it's-2", fc.Call("fp_text", "it's", "2"));
            Assert.Equal("a-b", fc.Call("fp_text", "a", "b"));
            Assert.Equal("P:z", fc.Call("fp_proc", "z"));
            // A formula code with no definition returns an empty string rather than throwing.
            Assert.Equal("", fc.Call("fp_none"));
            // One argument for a formula with two fields throws, and the message names the formula
            // code.
            Assert.Equal("函数fp_text参数个数不正确", Assert.Throws<Exception>(() => fc.Call("fp_text", "a")).Message);
        }

        [Fact]
        public void QueryDataAndTheDateHelpersServeScripts()
        {
            var fc = new FormulaCommon { Command = cmd };
            var rows = fc.QueryData("select cname as CName, cgroup from fp_compsrc order by cname");
            // GetValue finds the column aliased CName under lower-case cname as well, and rows
            // come back in the query's order.
            Assert.Equal(new[] { "Ann:g1", "Bob:g1", "Cy:g2" }, rows.Select(r => r.GetValue("cname") + ":" + r.GetValue("cgroup")));
            Assert.Equal("Ann", rows[0].GetValue("CName"));
            // DateAdd adds days and formats with seconds. Two days from the end of a leap-year
            // February lands at midnight on the first of March.
            Assert.Equal("2024-03-01 00:00:00", fc.DateAdd("2024-02-28", 2));
            Assert.Equal("20240307", fc.DateFormat("2024-03-07 14:05", "yyyyMMdd"));
            // Text that is not a date, and null, both format to an empty string.
            Assert.Equal("", fc.DateFormat("not a date", "yyyy"));
            Assert.Equal("", fc.DateFormat(null, "yyyy"));
            Assert.Equal(new[] { 2024, 3, 7 }, new[] { fc.Year("2024-03-07"), fc.Month("2024-03-07"), fc.Day("2024-03-07") });
        }

        [V8Fact]
        public void ExcuteFormulaSeesDataVariablesParamsAndTheFocusObject()
        {
            // A two-row table: lines.length is 2 and lines[1] is the second row, y.
            cmd.CommandText = "select 'x' as cinv union all select 'y'";
            var lines = cmd.ReturnDataSet().Tables[0];
            var head = new Dictionary<string, object> { ["ccode"] = "A1", ["ddate"] = new DateTime(2024, 3, 7, 14, 5, 0) };
            var cm = new ComputManager(cmd);
            // The engine is created before ExcuteFormula and closed after it.
            cm.CreateEngine();
            string r = cm.ExcuteFormula("return [head.ccode, head.ddate, lines.length, lines[1].cinv, params.x, focus.Call('fp_text', head.ccode, params.x), focus.DateAdd(head.ddate, 1)].join('|')",
                new List<FormulaData> { new FormulaData { VariableName = "head", Data = head }, new FormulaData { VariableName = "lines", Data = lines } }, new { x = "p" });
            cm.CloseEngine();
            // head.ddate reaches the script formatted with seconds. focus.Call and focus.DateAdd
            // reach the FormulaCommon helpers, so A1 joined with p gives A1-p and one day is added
            // to the head date.
            Assert.Equal("A1|2024-03-07 14:05:00|2|y|p|A1-p|2024-03-08 14:05:00", r);
        }

        [V8Fact]
        public void DoComputeWritesTheRowsOfEachGroupBetweenTheBeforeAndAfterSql()
        {
            // The script appends the tag parameter to each name, and the after SQL puts the tag
            // into cnote.
            Model("fp_comp", "return item.cname + params.tag");
            var res = new ComputManager(cmd).DoCompute("fp_comp", "it's");
            Assert.True(res.bsuc, res.msg);
            // The before SQL deleted the old row. Annit's has 7 characters and Cyit's 6, and each
            // group's rows carry their cgroup.
            Assert.Equal(new[] { "g1:Annit's:7:after it's", "g1:Bobit's:7:after it's", "g2:Cyit's:6:after it's" }, Rows("select concat(cgroup, ':', cfull, ':', ilen, ':', cnote) from fp_compout order by cfull"));
            Assert.Null(cmd.Transaction);
            // A key rule other than guid leaves the key to the model's own field.
            Model("fp_key", "return item.cname");
            // With an empty key rule, the extra cid script builds each key, k followed by the
            // name, as in kAnn.
            Sql("update bs_computedefm set ckeyrule='' where id='fp_key';" +
                "insert into bs_computedefc (id, bs_computedefc_id, cfieldname, cscript) values ('fp_key4', 'fp_key', 'cid', 'return ''k'' + item.cname')");
            res = new ComputManager(cmd).DoCompute("fp_key", "!");
            Assert.True(res.bsuc, res.msg);
            Assert.Equal(new[] { "kAnn", "kBob", "kCy" }, Rows("select cid from fp_compout order by cid"));
        }

        [V8Fact]
        public void DoComputeInTestModeWritesNothingAndAScriptErrorRollsBack()
        {
            Model("fp_comp", "return item.cname");
            Model("fp_bad", "throw new Error('fp boom')");
            // Test mode reports success, but the before SQL's delete and the output rows are not
            // kept, so only old remains.
            Assert.True(new ComputManager(cmd) { IsTest = true }.DoCompute("fp_comp", "!").bsuc);
            Assert.Equal(new[] { "old" }, Rows("select cid from fp_compout"));
            // The script throws. The result carries its message, and the before SQL's delete is
            // rolled back.
            var bad = new ComputManager(cmd).DoCompute("fp_bad", "!");
            Assert.False(bad.bsuc);
            Assert.Contains("fp boom", bad.msg);
            Assert.Equal(new[] { "old" }, Rows("select cid from fp_compout"));
            Assert.Null(cmd.Transaction);
            // A connection code without a bs_connection row fails the model and rolls it back.
            Model("fp_lost", "return item.cname");
            Sql("update bs_computedefm set cconncode='fp_nowhere' where id='fp_lost'");
            Assert.False(new ComputManager(cmd).DoCompute("fp_lost", "!").bsuc);
            Assert.Equal(new[] { "old" }, Rows("select cid from fp_compout"));
            Assert.Null(cmd.Transaction);
        }
    }
}
