/*
 * Runs a stored computation model: DoCompute loads its definition, parameters and per-field
 * scripts from the main database, and queries source rows, optionally over a separately configured
 * Oracle, MySQL or SQL Server connection. It splits the rows into groups that run as parallel
 * tasks, evaluates each field's JavaScript in one shared V8 engine, and inserts the results into
 * the target table inside a transaction. CreateEngine must run before ExcuteScript or
 * ExcuteFormula, since both use the engine field directly. CloseEngine disposes the engine when
 * DoCompute ends. Log, Debug, Info and Error write through log4net and are exposed to scripts as
 * the host object named log.
 */
using Focus.Common;
using Focus.DBFactory;
using Focus.Entity;
using Focus.Logger;
using Focus.Options;
using log4net;
using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Focus.Formula
{
    public class ComputManager
    {
        /// <summary>
        /// IsDebug makes Log write even when the cache switch is off.
        /// </summary>
        public bool IsDebug { get; set; } = false;
        /// <summary>
        /// 无落库可测试
        /// </summary>
        public bool IsTest { get; set; } = false;
        /// <summary>
        /// Main database command: model definitions are read through it, results are inserted
        /// through it, and when DoCompute owns the transaction it is begun, committed and rolled
        /// back here.
        /// </summary>
        private FocusDBCommand cmd;
        /// <summary>
        /// Created lazily by CreateEngine and reset to null by CloseEngine, so each DoCompute run
        /// gets a fresh engine.
        /// </summary>
        private V8ScriptEngine engine = null;
        public ComputManager(FocusDBCommand _cmd)
        {
            cmd = _cmd;
        }
        /// <summary>
        /// 写日志
        /// </summary>
        /// <param name="text"></param>
        public async void Log(string text)
        {
            // Debug output is written when IsDebug is set or when the Redis key focus_pluginlog
            // holds exactly "1"; any other value or a missing key leaves it to IsDebug. Callers do
            // not await this, so entries may appear after later synchronous log calls.
            bool bcachelog = false;
            // An unreachable cache leaves the switch off: an exception would leave this async void
            // unobserved and end the process.
            try
            {
                if (await Cache.RedisCacheHelper.Instance.ExistsAsync("focus_pluginlog"))
                {
                    string ret = await Cache.RedisCacheHelper.Instance.GetAsync<string>("focus_pluginlog");
                    if (ret == "1")
                    {
                        bcachelog = true;
                    }
                }
            }
            catch (Exception)
            {
            }
            if (IsDebug|bcachelog) log.Debug(text);
        }
        /// <summary>
        /// Fetched from LoggerManager on each access rather than stored in a field.
        /// </summary>
        private ILog log
        {
            get
            {
                return LoggerManager.GetLogger<ComputManager>();
            }
        }
        /// <summary>
        /// Debug, Info and Error serialize their argument to JSON, so a script passing the string
        /// abc logs it quoted as "abc".
        /// </summary>
        public void Debug(object text)
        {
            log.Debug(JsonConvert.SerializeObject(text));

        }
        public void Info(object text)
        {
            log.Info(JsonConvert.SerializeObject(text));
        }
        public void Error(object text)
        {
            log.Error(JsonConvert.SerializeObject(text));
        }
        /// <summary>
        /// 执行模型计算
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public OperationMsg DoCompute(string code, params string[] args)
        {
            // Starts as success; only the undefined-model branch and the catch block set it to
            // failure.
            var res = new OperationMsg() { bsuc = true };
            // True means _cmd will be a connection opened here that finally must close; false
            // means _cmd is the shared cmd, which this method leaves open.
            var isUseInner = true;
            FocusDBCommand _cmd = null;
            //执行模型
            var defm = cmd.QueryFirst<bs_computedefm>("ccompcode=@code", new { code });
            // Holds the last INSERT statement, so a failure report shows which row's SQL was
            // running.
            string sqllog = "";
            Log("开始计算模型" + code);

            if (defm != null)
            {
                // With no connection code the source query runs on the main database.
                if (string.IsNullOrEmpty(defm.cconncode))
                {
                    _cmd = this.cmd;
                    isUseInner = false;
                }
                else
                {
                    //连接指定数据库
                    cmd.CommandText = "select * from bs_connection where cdscode='" + defm.cconncode.Replace("'", "''") + "'";
                    // The cdbtype value chooses the provider: "oracle" and "mysql" map directly,
                    // and any other value falls back to SQL Server, each built from the row's
                    // cconnstr.
                    var dt = cmd.ReturnDataSet().Tables[0];
                    if (dt.Rows.Count > 0)
                    {
                        if (dt.Rows[0]["cdbtype"].ToString() == "oracle")
                        {
                            var dbs = new DbSetting();
                            dbs.ConnectionString = dt.Rows[0]["cconnstr"].ToString();
                            dbs.DbModel = Focus.Options.DbType.Oracle;
                            var option = Microsoft.Extensions.Options.Options.Create(dbs);
                            _cmd = new FocusDBCommand(option);
                        }
                        else if (dt.Rows[0]["cdbtype"].ToString() == "mysql")
                        {
                            var dbs = new DbSetting();
                            dbs.ConnectionString = dt.Rows[0]["cconnstr"].ToString();
                            dbs.DbModel = Focus.Options.DbType.MySql;
                            var option = Microsoft.Extensions.Options.Options.Create(dbs);
                            _cmd = new FocusDBCommand(option);
                        }
                        else
                        {
                            var dbs = new DbSetting();
                            dbs.ConnectionString = dt.Rows[0]["cconnstr"].ToString();
                            dbs.DbModel = Focus.Options.DbType.SqlServer;
                            var option = Microsoft.Extensions.Options.Options.Create(dbs);
                            _cmd = new FocusDBCommand(option);
                        }
                    }
                }

                //开启事务
                bool bIsAutoTransaction = true;
                // A transaction already open on cmd belongs to the caller, so this method neither
                // begins, commits nor rolls it back; otherwise it begins one and owns both ends.
                if (cmd.Transaction != null)
                {
                    bIsAutoTransaction = false;
                }
                if (bIsAutoTransaction) cmd.BeginTransAction();
                // Created before the worker tasks start because they all share it through
                // ExcuteScript.
                CreateEngine();
                try
                {
                    //写入计算
                    var arrdefc = cmd.Query<bs_computedefc>("bs_computedefc_id=@key", new { key = defm.id }, cmd.Transaction);
                    //参数
                    var arrpara = cmd.Query<bs_computedefpara>("bs_computedefpara_id=@key", new { key = defm.id }, cmd.Transaction);
                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    // Parameters match args by position: with parameters p1,p2 and args ["5"], p1
                    // gets "5" and p2 gets "". A repeated cparaname makes Add throw, which the
                    // catch turns into a rollback.
                    for (int i = 0; i < arrpara.Count; i++)
                    {
                        if (args.Length > i)
                        {
                            dict.Add(arrpara[i].cparaname, args[i]);
                        }
                        else
                        {
                            dict.Add(arrpara[i].cparaname, "");
                        }
                    }
                    if (!string.IsNullOrEmpty(defm.cbeforesql))
                    {
                        // Each {name} placeholder is replaced by its value with single quotes
                        // doubled, so the argument a'b becomes a''b in the SQL text. Under IsTest
                        // the statement is only logged.
                        string strmysql = defm.cbeforesql;
                        arrpara.ForEach(a =>
                        {
                            strmysql = strmysql.Replace("{" + a.cparaname + "}", dict[a.cparaname].Replace("'", "''"));
                        });
                        Log("执行计算前SQL:" + strmysql);
                        if (!IsTest)
                        {
                            cmd.CommandText = strmysql;
                            cmd.ExeNonQuery();
                        }
                    }
                    // This parameter dictionary reaches every script as its params object.
                    string parajson = JsonConvert.SerializeObject(dict);
                    //模型查询语句
                    string strquery = defm.csql;
                    arrpara.ForEach(a =>
                    {
                        strquery = strquery.Replace("{" + a.cparaname + "}", dict[a.cparaname].Replace("'", "''"));
                    });
                    Log("执行查询语句:" + strquery);
                    _cmd.CommandText = strquery;
                    DataTable dtperson = _cmd.ReturnDataSet().Tables[0];
                    cmd.CommandText = "select * from " + defm.ctablename + " where 1=2";
                    // Selecting zero rows from the target table yields only its column schema,
                    // which is logged before saving.
                    DataTable dtdefine = cmd.ReturnDataSet().Tables[0];
                    string[] arrfield = new string[0];
                    //分组
                    if (!string.IsNullOrEmpty(defm.cthreadfield))
                    {
                        // cthreadfield is a comma-separated list of grouping columns.
                        arrfield = defm.cthreadfield.Trim().Split(',');
                    }
                    DataTable arrdistinct = null;
                    if (arrfield.Length > 0)
                    {
                        // One row per distinct combination of the grouping columns; each of these
                        // rows becomes one task.
                        arrdistinct = dtperson.DefaultView.ToTable(true, arrfield);
                    }
                    else
                    {
                        arrdistinct = dtperson;
                    }
                    var arrsoure = new List<Dictionary<string, string>>();
                    var arrTask = new Task<OperationMsg>[arrdistinct.Rows.Count];
                    for (int k = 0; k < arrdistinct.Rows.Count; k++)
                    {
                        var data = arrdistinct.Rows[k];
                        //计算并发线程行数
                        string strfilter = "";
                        // Builds a DataTable filter: fields dept,grade with values A and 3 give "
                        // and dept='A' and grade='3'", which the task prefixes with 1=1 to select
                        // its group's rows.
                        foreach (var f in arrfield)
                        {
                            strfilter += " and " + f + "='" + data[f].ToString().Replace("'", "''") + "'";
                        }


                        // Each task catches its own errors and reports them in the returned
                        // OperationMsg, so WaitAll sees no faulted task.
                        var task = Task.Factory.StartNew<OperationMsg>(() =>
                        {
                            DataRow[] rows = dtperson.Select(" 1=1 " + strfilter);
                            OperationMsg flag = new OperationMsg() { bsuc = true };

                            FocusDBCommand cmd1 = new FocusDBCommand();

                            try
                            {
                                Log("执行线程" + Thread.CurrentThread.ManagedThreadId.ToString() + "行数:" + rows.Length.ToString() + ";条件:" + strfilter);
                                for (int i = 0; i < rows.Length; i++)
                                {
                                    //数据源行
                                    Dictionary<string, string> item = new Dictionary<string, string>();
                                    // With the guid key rule the key column is filled before any
                                    // script runs, so scripts can read it from rowdata.
                                    if (defm.ckeyrule == "guid")
                                    {
                                        item.Add(defm.ctablekey, System.Guid.NewGuid().ToString());
                                    }
                                    var row = rows[i];
                                    //执行计算
                                    for (int c = 0; c < arrdefc.Count; c++)
                                    {
                                        // Scripts run in arrdefc order and receive item as
                                        // rowdata, so a later field can use earlier fields'
                                        // results; a repeated cfieldname makes Add throw and fails
                                        // the task.
                                        var result = this.ExcuteScript(arrdefc[c].cscript, row, parajson, item);
                                        item.Add(arrdefc[c].cfieldname, result);
                                    }
                                    // arrsoure is shared by all tasks, so additions are locked;
                                    // the order of rows across groups depends on task timing.
                                    lock (arrsoure)
                                    {
                                        arrsoure.Add(item);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                log.Error("线程内部错误:" + ex.Message + "[" + ex.StackTrace + "]");
                                flag.bsuc = false;
                                flag.msg = "线程内部错误:" + ex.Message + "[" + ex.StackTrace + "]";

                            }
                            finally
                            {
                                cmd1.Close();
                            }

                            return flag;
                        });
                        arrTask[k] = task;
                    }
                    //等待全部任务执行完成后
                    Task.WaitAll(arrTask);
                    Log("模型[" + code + "]计算完成");
                    // Only the first failed task's message is raised, which sends control to the
                    // catch and rolls back an owned transaction.
                    var failed = arrTask.ToList().Find(a => !a.Result.bsuc);
                    if (failed != null)
                    {
                        throw new Exception(failed.Result.msg);
                    }
                    // Under IsTest nothing is inserted, though the source query and scripts have
                    // still run.
                    if (!IsTest)
                    {
                        Log(JsonConvert.SerializeObject(dtdefine));
                        log.Debug(JsonConvert.SerializeObject(arrsoure));
                        cmd.CommandText = "select * from " + defm.ctablename + " where 1=2";
                        DataTable dtdata1 = cmd.ReturnDataSet().Tables[0];
                        //保存数据
                        arrsoure.ForEach(a =>
                        {
                            string strinsert = "";
                            string strfield = "";
                            arrdefc.ForEach(b =>
                            {
                                // Only fields that received a script result are written, and their
                                // column types come from the target table's schema.
                                if (a.Keys.Contains(b.cfieldname))
                                {
                                    strfield += "," + b.cfieldname;
                                    var column = dtdata1.Columns[b.cfieldname];
                                    // For Int32, Decimal, Double and DateTime columns a blank
                                    // result is inserted as SQL null instead of an empty string;
                                    // other columns receive ''.
                                    if (column.DataType.Name.ToLower() == "int32" || column.DataType.Name.ToLower() == "decimal" || column.DataType.Name.ToLower() == "double" || column.DataType.Name.ToLower() == "datetime")
                                    {
                                        if (a[b.cfieldname].ToString().Trim() == "")
                                        {
                                            strinsert += ",null";
                                        }
                                        else
                                        {
                                            strinsert += ",'" + a[b.cfieldname].ToString().Trim().Replace("'", "''") + "'";
                                        }
                                    }
                                    else
                                    {
                                        strinsert += ",'" + a[b.cfieldname].ToString().Trim().Replace("'", "''") + "'";
                                    }
                                }
                            });
                            // Both lists were built with a leading comma, removed here.
                            strfield = strfield.Remove(0, 1);
                            strinsert = strinsert.Remove(0, 1);
                            // The generated key column and its value go last, keeping the field
                            // and value lists in the same order.
                            cmd.CommandText = "insert into " + defm.ctablename + "(" + strfield + (defm.ckeyrule == "guid" ? "," + defm.ctablekey : "") + ") values (" + strinsert + (defm.ckeyrule == "guid" ? ",'" + a[defm.ctablekey] + "'" : "") + ")";
                            sqllog = cmd.CommandText;
                            cmd.ExeNonQuery();


                        });
                        Log("数据保存完毕");
                    }

                    // Runs after saving, with the same placeholder substitution and IsTest rule as
                    // the before-SQL.
                    if (!string.IsNullOrEmpty(defm.caftersql))
                    {
                        string strmysql = defm.caftersql;
                        arrpara.ForEach(a =>
                        {
                            strmysql = strmysql.Replace("{" + a.cparaname + "}", dict[a.cparaname].Replace("'", "''"));
                        });
                        Log("执行计算后SQL:" + strmysql);
                        if (!IsTest)
                        {
                            cmd.CommandText = strmysql;
                            cmd.ExeNonQuery();
                        }
                    }
                    if (bIsAutoTransaction) cmd.Transaction.Commit();
                }
                catch (Exception ex)
                {
                    // Log writes only when debug logging is on, while log.Error always records the
                    // failure; the message, stack trace and last insert SQL are returned in res.
                    Log("模型[" + code + "]计算错误:" + ex.Message + "\r\n" + ex.StackTrace + "\r\n" + sqllog);
                    log.Error("模型[" + code + "]计算错误:" + ex.Message + "\r\n" + ex.StackTrace + "\r\n" + sqllog);
                    if (bIsAutoTransaction) cmd.Transaction.Rollback();
                    res.bsuc = false;
                    res.msg = ex.Message + "[" + ex.StackTrace + "] " + sqllog;
                }
                finally
                {
                    // Disposing the engine here means the next DoCompute starts fresh; _cmd is
                    // closed only when it was opened for a separate connection.
                    CloseEngine();
                    if (isUseInner)
                    {
                        _cmd?.Close();
                    }
                }

            }
            else
            {
                res.bsuc = false;
                res.msg = "模型[" + code + "]未定义";
            }
            return res;
        }
        /// <summary>
        /// 创建JS引擎
        /// </summary>
        /// <returns></returns>
        public V8ScriptEngine CreateEngine()
        {
            // Builds the engine only once until CloseEngine resets the field. Scripts get lib for
            // types from mscorlib and System.Core, host for ClearScript helper functions, log for
            // this manager, and focus for a FormulaCommon bound to the main command.
            if (engine == null)
            {
                engine = new V8ScriptEngine();
                //加载主机对象
                engine.AddHostObject("lib", new HostTypeCollection("mscorlib", "System.Core"));
                engine.AddHostObject("host", new HostFunctions());
                engine.AddHostObject("log", this);
                FormulaCommon fc = new FormulaCommon();
                fc.Command = this.cmd;
                engine.AddHostObject("focus", fc);
            }
            return engine;
        }
        /// <summary>
        /// 关闭JS引擎
        /// </summary>
        /// <returns></returns>
        public void CloseEngine()
        {
            if (engine != null)
            {
                engine.Dispose();
                // Resetting to null lets CreateEngine build a new engine next time.
                engine = null;
            }
        }
        /// <summary>
        /// 执行平台表达式并返回结果
        /// </summary>
        /// <param name="script"></param>
        /// <param name="arrdata">数据数组</param>
        /// <param name="paradata">参数对象</param>
        /// <returns></returns>
        public string ExcuteFormula(string script, List<FormulaData> arrdata, Object paradata)
        {
            FormulaCommon fc = new FormulaCommon();
            StringBuilder sb = new StringBuilder();
            fc.Command = this.cmd;
            var convert = new IsoDateTimeConverter() { DateTimeFormat = "yyyy-MM-dd HH:mm:ss" };

            // Each FormulaData becomes a let declaration inside doCompute: VariableName total with
            // Data 5 gives let total=5. DateTime values serialize as yyyy-MM-dd HH:mm:ss strings.
            arrdata.ForEach(a =>
            {
                sb.Append("let " + a.VariableName + "=" + JsonConvert.SerializeObject(a.Data, convert) + "\r\n");
            });
            var strpara = "{}";
            if (paradata != null)
            {
                strpara = JsonConvert.SerializeObject(paradata, convert);
            }
            // toObject lets a script parse a JSON string; the formula script is the body of
            // doCompute, so it must return its result.
            string strfunction = "function toObject(str){return JSON.parse(str)}\r\n";
            strfunction += "function doCompute(){\r\n" + sb.ToString() + "\r\nvar params=" + strpara + "; \r\n" + script + "\r\n}";
            Log("公式内容：" + strfunction);
            // Uses engine directly, so CreateEngine must have run first.
            engine.Execute(strfunction);
            dynamic res = engine.Script.doCompute();
            // A string result is returned unchanged; any other result is JSON-serialized.
            if (res.GetType().Name == "String")
            {
                return res.ToString();
            }
            return JsonConvert.SerializeObject(res, convert);
        }
        /// <summary>
        /// 执行单个脚步内容
        /// </summary>
        /// <param name="script"></param>
        /// <param name="row"></param>
        /// <param name="parajson"></param>
        /// <returns></returns>
        public string ExcuteScript(string script, DataRow row, string parajson, Dictionary<string, string> rowdata)
        {

            // Column names are lowercased and DBNull becomes "", so a column Amount holding 12.5
            // reaches the script as item.amount with the string value "12.5".
            Dictionary<string, string> item = new Dictionary<string, string>();
            for (int j = 0; j < row.Table.Columns.Count; j++)
            {
                string value = "";
                if (row[j] != DBNull.Value)
                {
                    value = row[j].ToString();
                }
                item.Add(row.Table.Columns[j].ColumnName.ToLower(), value);
            }
            // An empty string would leave var params= with nothing assigned, so it becomes an
            // empty object.
            if (parajson == "")
            {
                parajson = "{}";
            }
            var convert = new IsoDateTimeConverter() { DateTimeFormat = "yyyy-MM-dd HH:mm:ss" };
            string strjson = JsonConvert.SerializeObject(item, convert);
            string strjsondata = JsonConvert.SerializeObject(rowdata, convert);
            var strfunction = "function doCompute(){\r\nvar item=" + strjson + ";\r\nvar rowdata=" + strjsondata + ";\r\nvar params=" + parajson + "; \r\n" + script + "\r\n}";
            dynamic res;
            // All tasks share one engine, so defining and calling doCompute is locked as one step;
            // otherwise another thread could replace doCompute between the two calls.
            lock (engine)
            {
                engine.Execute(strfunction);
                res = engine.Script.doCompute();
            }
            // The result is converted with ToString, so a script returning 3 yields "3".
            return res.ToString();
        }
    }
}
