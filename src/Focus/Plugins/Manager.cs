/*
 * Runs one configured integration plugin for a single record key and reports the outcome as an
 * OperationMsg. CallPlugin loads the plugin row and may let a before-procedure cancel the run. It
 * then loads the plugin's data tables for the key and turns each parameter into a string, either a
 * literal or a formula evaluated against those tables. Next it dispatches on the plugin type to a
 * K3Cloud client call, a U8 transfer class, a SOAP web service, an HTTP API, a loaded assembly or
 * a stored procedure. Finally an optional script may rewrite the result, and optional
 * after-procedures run on success. Every step shares the FocusDBCommand given to the constructor,
 * so its CommandType and parameter list are reset at the end of each call.
 */
using Focus.DBFactory;
using Focus.Entity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Focus.Options;
using Microsoft.Extensions.Options;
using Kingdee.CDP.WebApi.SDK;
using Focus.Common;
using Focus.Formula;
using Newtonsoft.Json;
using System.Reflection;
using System.Threading.Tasks;
using Focus.Logger;
using Focus.Cache;

namespace Focus.Plugins
{
    /// <summary>
    /// Instances keep state across calls: isTest is only ever turned on, and log_builder is never
    /// cleared in this class, so a second CallPlugin on the same instance keeps test logging and
    /// appends to the earlier log.
    /// </summary>
    public class Manager
    {
        /// <summary>
        /// Shared by every step, including the default data connection and the before- and
        /// after-procedures. Helpers change its CommandType, CommandText and parameters, and
        /// CallPlugin puts it back to Text with no parameters on both its normal and its exception
        /// path.
        /// </summary>
        FocusDBCommand _cmd = null;
        /// <summary>
        /// May be null. It is handed to Encoder.TranslateString for every parameter value that
        /// GetParams produces.
        /// </summary>
        UserInfo _userinfo = null;
        /// <summary>
        /// Collects the lines written by TestLog. They are read back through TestLogStr.
        /// </summary>
        StringBuilder log_builder = new StringBuilder();
        bool isTest = false;

        public Manager(FocusDBCommand cmd, UserInfo userinfo = null)
        {
            _cmd = cmd;
            _userinfo = userinfo;
        }

        /// <summary>
        /// Appends text only in test mode or when the Redis key focus_pluginlog holds exactly "1".
        /// The key is read on every call, so it can switch logging on without changing the caller.
        /// Log, by contrast, always writes to the logger.
        /// </summary>
        async Task TestLog(string text)
        {
            var bcachelog = false;
            if (await RedisCacheHelper.Instance.ExistsAsync("focus_pluginlog"))
            {
                var ret = await RedisCacheHelper.Instance.GetAsync<string>("focus_pluginlog");
                if (ret == "1")
                {
                    bcachelog = true;
                }
            }

            if (isTest | bcachelog)
            {
                log_builder.AppendLine(text);
            }
        }

        /// <summary>
        /// Returns every test line collected on this instance so far, in the order written.
        /// </summary>
        public string TestLogStr
        {
            get
            {
                return log_builder.ToString();
            }
        }


        /// <summary>
        /// Writes at Info level through the shared logger, whatever the test setting.
        /// </summary>
        public void Log(string text)
        {
            LoggerManager.GetLogger<Manager>().Info(text);
        }

        /// <summary>
        /// 调用插件
        /// </summary>
        /// <param name="plugincode">插件编码</param>
        /// <param name="keyid">关键字段，通常为单据表的主键</param>
        /// <returns></returns>
        public async Task<OperationMsg> CallPlugin(string plugincode, string keyid, bool btest = false)
        {
            // Passing false never turns test mode off; it only leaves any earlier setting as it
            // was.
            if (btest)
            {
                isTest = true;
            }

            // Starts out as success. A plugin type that matches none of the branches below, or the
            // prod type, which assigns no result, therefore ends as success with a null result.
            OperationMsg ret = new OperationMsg { bsuc = true };
            try
            {   
                // Becomes the retkey argument of the after-procedures. Only the non-voucher U8
                // branch and a non-null after-script result set it; otherwise it stays empty.
                string strretkey = "";
                var plugin = await _cmd.QueryFirstAsync<bs_plugin>("ccode=@pcode", new { pcode = plugincode });
                if (plugin == null)
                {
                    ret.msg = "插件定义不存在";
                    ret.bsuc = false;
                    return ret;
                }

                Log($"执行插件:{plugincode};KeyID:{keyid}");

                // The before-procedure is run with breturn true so that its first result row can
                // ask to skip the plugin. When it returns bignore = 1, CallPlugin returns the
                // untouched success result at once. No data is loaded, no target is called, and no
                // after-step runs.
                if (!string.IsNullOrEmpty(plugin.cbeforeprod))
                {
                    await TestLog($"执行前存储过程:{plugin.cbeforeprod}，参数:[{plugincode},{keyid}]");
                    var bignore= await ExcuteProd(plugin.cbeforeprod, plugincode, keyid, "",false,true);
                    if (bignore)
                    {
                        return ret;
                    }
                }

                // Parameters are sorted by isortno because GetParams returns values in this same
                // order. ToProd, ToWebAPI and ToWebService then pair names and values by index.
                var pluginpara = await _cmd.QueryAsync<bs_pluginpara>("bs_pluginpara_id=@keyid", new { keyid = plugin.id });
                pluginpara.Sort((a, b) => a.isortno.CompareTo(b.isortno));
                // An empty keyid or an unknown data-set code gives an empty list here, not an
                // error.
                var ds = await GetDataCollection(plugin.cdsid, keyid);
                await TestLog($"开始执行接口任务:{plugin.cplugintype}");
                if (plugin.cplugintype == "k3")
                {
                    ret = await ToK3(ds, plugin, pluginpara);
                }
                else if (plugin.cplugintype == "u8")
                {
                    // Both U8 transfer classes return an array whose first element "0" means
                    // failure. The second element is the error message on failure and the result
                    // otherwise. Only the non-voucher branch also copies that result into
                    // strretkey.
                    if (plugin.u8transtype== "voucher")
                    {
                        UFDataTrans trans = new UFDataTrans();
                        await TestLog($"开始调用U8 EAI接口，编号:{plugin.ceaicode}");
                        var arr = trans.TransData(keyid, plugin.ceaicode, _cmd);
                        await TestLog($"EAI接口调用完成，返回值:{JsonConvert.SerializeObject(arr)}");
                        if (arr[0] == "0")
                        {
                            ret.bsuc = false;
                            ret.msg = arr[1];
                        }
                        else
                        {
                            ret.result = arr[1];
                        }
                    }
                    else
                    {
                        PZTrans trans = new PZTrans();
                        await TestLog("开始调用U8凭证接口");
                        var arr = trans.TransData(keyid, plugin.ceaicode, _cmd);
                        await TestLog($"凭证接口调用完成，返回值:{JsonConvert.SerializeObject(arr)}");
                        if (arr[0] == "0")
                        {
                            ret.bsuc = false;
                            ret.msg = arr[1];
                        }
                        else
                        {
                            strretkey = arr[1];
                            ret.result = arr[1];
                        }
                    }                    
                }
                else if(plugin.cplugintype == "wsrv")
                {
                    ret =await ToWebService(ds, plugin, pluginpara);
                }else if(plugin.cplugintype=="wapi")
                {
                    ret =await ToWebAPI(ds, plugin, pluginpara);
                }else if (plugin.cplugintype=="assm")
                {
                    ret =await ToAssmbly(ds, plugin, pluginpara);
                }
                else if (plugin.cplugintype=="prod")
                {
                    // ToProd returns nothing, so a stored-procedure plugin can only fail by
                    // throwing into the catch below.
                    await ToProd(ds, plugin, pluginpara);
                }


                #region 执行后脚本
                if (!string.IsNullOrEmpty(plugin.cafterscript))
                {
                    ComputManager cm = new ComputManager(_cmd);
                    cm.CreateEngine();                    
                    if (isTest) {  cm.IsDebug = true; }
                    cm.Log("计算执行后脚本");
                    await TestLog($"计算执行后脚本:{plugin.cafterscript}");
                    // The script gets the current result as retData and must return JSON shaped
                    // like OperationMsg. That JSON overwrites bsuc and msg, and replaces result
                    // and strretkey only when its result is non-null. For example,
                    // {bsuc:false,msg:"x"} turns a success into a failure, so the after-procedures
                    // are skipped.
                    string retresult = cm.ExcuteFormula(plugin.cafterscript, new List<FormulaData>(), new { retData = ret });
                    // The engine is closed before the returned text is parsed, so a parse failure
                    // does not leave it open.
                    cm.CloseEngine();
                    cm.Log($"执行后脚本完毕，返回值:{retresult}");
                    await TestLog($"执行后脚本完毕，返回值:{retresult}");
                    try
                    {
                        OperationMsg scriptret = JsonConvert.DeserializeObject<OperationMsg>(retresult);
                        if (scriptret != null)
                        {
                            ret.bsuc = scriptret.bsuc;
                            ret.msg = scriptret.msg;
                            if (scriptret.result != null)
                            {
                                strretkey = scriptret.result.ToString();
                                ret.result = scriptret.result;
                            }
                        }
                    }
                    catch
                    {
                        // This exception is caught by the outer handler, which turns the whole
                        // call into a failure carrying this message.
                        throw new Exception("计算执行后脚本返回值格式不正确,应为{bsuc:true/false,msg:'',result:''}格式");
                    }                    
                }
                #endregion



                // After-procedures run only on success and receive retkey, code and keyid. cafterprod
                // runs on its own new connection, cafterprod1 on the shared command, inside its
                // transaction.
                if (ret.bsuc)
                {
                    if (!string.IsNullOrEmpty(plugin.cafterprod))
                    {
                        await TestLog($"执行后存储过程:{plugin.cafterprod}，参数:[{plugincode},{keyid},{strretkey}]");
                        await ExcuteProd(plugin.cafterprod, plugincode, keyid, strretkey, true, false);
                    }

                    if (!string.IsNullOrEmpty(plugin.cafterprod1))
                    {
                        await TestLog($"执行后存储过程(事务内):{plugin.cafterprod1}，参数:[{plugincode},{keyid},{strretkey}]");
                        // Clearing first drops anything left on the shared command by earlier
                        // steps. retkey is added here because ExcuteProd adds retkey itself only
                        // when it opens its own connection.
                        _cmd.ClearPrameter();
                        _cmd.AddParameter("retkey", strretkey);
                        await ExcuteProd(plugin.cafterprod1, plugincode, keyid, strretkey, false, false);
                    }
                }

                await TestLog($"插件执行完毕，结果：{JsonConvert.SerializeObject(ret)}");
                Log($"插件[{plugincode}]执行完毕，结果：{JsonConvert.SerializeObject(ret)}");
                // Restores the shared command so the caller's next query runs as plain text
                // without leftover parameters.
                _cmd.CommandType =CommandType.Text;
                _cmd.ClearPrameter();
            }
            catch(Exception ex)
            {
                // Any exception from any step, such as a failed assembly load, a K3 argument check
                // or a missing connection definition, ends up here. The method does not rethrow;
                // it reports the failure through bsuc and msg.
                Log($"插件[{plugincode}]调用异常，错误信息:{ex.Message},详细:{ex.StackTrace}");
                await TestLog($"插件调用异常，错误信息:{ex.Message},详细:{ex.StackTrace}");
                ret.bsuc = false;
                ret.msg = ex.Message;
                _cmd.CommandType =CommandType.Text;
                _cmd.ClearPrameter();
            }
            return ret;
        }

        /// <summary>
        /// 调用存储过程
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="plugin"></param>
        /// <param name="pluginpara"></param>
        /// <returns></returns>
        async Task ToProd(List<PluginDataItem> ds, bs_plugin plugin, List<bs_pluginpara> pluginpara)
        {
            // Runs on the shared command and so on its connection. Each parameter is added under
            // its configured cparaname, for example a parameter named billno with value B001 is
            // passed as billno = B001.
            var cmd =_cmd;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = plugin.cprodname;

            List<string> paralist =await GetParams(ds, plugin, pluginpara);
            // GetParams returns exactly one value per pluginpara in the same order, so index i
            // pairs each name with its value.
            for (var i = 0; i < pluginpara.Count; i++)
            {
                cmd.AddParameter(pluginpara[i].cparaname, paralist[i]);
            }
            await cmd.ExeNonQueryAsync();
            // Only reached when the call succeeds. After an exception, CallPlugin's catch resets
            // the command type instead.
            cmd.CommandType = CommandType.Text;
        }

        /// <summary>
        /// 执行插件前后存储过程
        /// </summary>
        /// <param name="prodname"></param>
        /// <param name="plugincode"></param>
        /// <param name="keyid"></param>
        /// <param name="breturn"></param>
        async Task<bool> ExcuteProd(string prodname,string plugincode, string keyid,string retkey,bool newconn=false, bool breturn=false)
        {
            // On newconn it builds a FocusDBCommand with the default settings and binds retkey
            // there. On the shared command, the caller must add retkey beforehand if the procedure
            // needs it. Every call binds code and keyid.
            var cmd = _cmd;
            if (newconn)
            {
                cmd = new FocusDBCommand();
                cmd.AddParameter("retkey", retkey);
            }
            try
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = prodname;
                cmd.AddParameter("code", plugincode);
                cmd.AddParameter("keyid", keyid);
                // In return mode an Oracle procedure needs an output cursor named records to yield
                // rows. The result is true only when the first table has rows, has a bignore
                // column, and the first row's value there is "1".
                if (breturn)
                {
                    if (cmd.DbModel == Focus.Options.DbType.Oracle)
                    {
                        cmd.AddOracleCursorParameter("records");
                    }
                    var table = (await cmd.ReturnDataSetAsync()).Tables[0];
                    // Reset right after reading so the shared command is clean again. The
                    // non-return path leaves it as a stored procedure with parameters, which
                    // CallPlugin clears later.
                    cmd.CommandType = CommandType.Text;
                    cmd.ClearPrameter();
                    if (table.Rows.Count > 0)
                    {
                        if (table.Columns.Contains("bignore"))
                        {
                            if (table.Rows[0]["bignore"].ToString()== "1")
                            {
                                return true;
                            }
                        }
                    }
                }                    
                else
                {
                    await cmd.ExeNonQueryAsync();
                }
            }
            finally
            {
                // Only the command opened here is closed; the shared one stays open for the rest
                // of the plugin run.
                if (newconn)
                {
                    cmd.Close();
                }
            }
            // False covers the non-return path, an empty table, a missing bignore column and any
            // other bignore value.
            return false;
        }

        /// <summary>
        /// 调用.NET程序集
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="plugin"></param>
        /// <param name="pluginpara"></param>
        /// <returns></returns>
        async Task<OperationMsg> ToAssmbly(List<PluginDataItem> ds, bs_plugin plugin, List<bs_pluginpara> pluginpara)
        {
            // Loads the assembly by the name in cdllname and creates cclassname with its
            // parameterless constructor, which must implement IPlugin. If the class is not found,
            // GetType returns null and CreateInstance throws, and CallPlugin reports that as a
            // failure.
            OperationMsg ret = new OperationMsg { bsuc = true };
            List<string> listpara =await GetParams(ds, plugin, pluginpara);
            await TestLog($"调用程序集:{plugin.cdllname},{plugin.cclassname}");

            Type type = Assembly.Load(plugin.cdllname).GetType(plugin.cclassname);
            IPlugin target = (IPlugin)Activator.CreateInstance(type);
            // The plugin receives the shared command with an empty CommandText, plus an array
            // holding the plugin row, the data tables and the parameter values in that order.
            _cmd.CommandText = "";
            string result = target.ExcutePlugin(_cmd, new object[] { plugin, ds, listpara });
            // The returned string becomes the result, and bsuc stays true. Only an exception from
            // the plugin marks the call as failed.
            ret.result = result;
            await TestLog($"程序集返回值：{result}");
            return ret;
        }

        /// <summary>
        /// 调用Web API
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="plugin"></param>
        /// <param name="pluginpara"></param>
        /// <returns></returns>
        async Task<OperationMsg> ToWebAPI(List<PluginDataItem> ds, bs_plugin plugin, List<bs_pluginpara> pluginpara)
        {
            // Values are paired with names by index, in isortno order, and sent either as a
            // form-urlencoded POST body or as query-string pairs on a GET.
            OperationMsg ret = new OperationMsg { bsuc = true };
            List<string> paralist =await GetParams(ds, plugin, pluginpara);
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            for (var i = 0; i < pluginpara.Count; i++)
            {
                list.Add(new KeyValuePair<string, string>(pluginpara[i].cparaname, paralist[i]));
            }
            HttpHelper http = new HttpHelper();
            // The comparison is case-sensitive: only the exact value post sends a POST, and
            // anything else, including POST, is sent as a GET.
            if (plugin.cmethod == "post")
            {
                await TestLog($"调用Web API：{plugin.cweburl},参数:{JsonConvert.SerializeObject(paralist)}");
                ret.result =await http.DoPost(FormContentType.application_x_www_form_urlencoded, plugin.cweburl, list, null);
            }
            else
            {
                string strurl = plugin.cweburl;
                // For GET, each pair is appended as &name=value with the value URL-encoded. For
                // example, "api/x" with a=1 becomes "api/x?&a=1".
                if (paralist.Count > 0)
                {
                    if (strurl.IndexOf("?") < 0)
                    {
                        strurl += "?";
                    }
                    list.ForEach(b =>
                    {
                        strurl += $"&{b.Key}={System.Net.WebUtility.UrlEncode(b.Value)}";
                    });
                }
                await TestLog($"调用Web API：{strurl}");
                // The GET response is stored as is, and bsuc stays true, since this method sets no
                // failure flag.
                ret.result =await http.Get(strurl);
            }
            await TestLog($"Web API返回值：{ret.result.ToString()}");
            return ret;
        }

        /// <summary>
        /// Builds one formula variable per data table, named after the table. A main table
        /// contributes its first row as a column-to-value dictionary, which is empty when the table
        /// has no rows; any other table is passed whole. For example, a main table head with one
        /// row {code:"A1", qty:5} becomes the variable head = {code:"A1", qty:5}.
        /// </summary>
        async Task<List<string>> GetParams(List<PluginDataItem> ds, bs_plugin plugin, List<bs_pluginpara> pluginpara)
        {
            ComputManager cm = new ComputManager(_cmd);
            if (isTest) {  cm.IsDebug=true; }
            // The formula engine is created only when at least one parameter has bscript equal to
            // "1". CloseEngine at the end is still called in every case.
            if (pluginpara.Find(a => a.bscript == "1") != null)
            {
                cm.CreateEngine();
            }
            List<FormulaData> arrdata = new List<FormulaData>();
            ds.ForEach(a =>
            {
                if (a.IsMain)
                {
                    Dictionary<string, object> firstrow = new Dictionary<string, object>();
                    if (a.Data.Rows.Count > 0)
                    {
                        for (int i = 0; i < a.Data.Columns.Count; i++)
                        {
                            firstrow.Add(a.Data.Columns[i].ColumnName, a.Data.Rows[0][i]);
                        }
                    }
                    arrdata.Add(new FormulaData { VariableName = a.TableName, Data = firstrow });
                }
                else
                {
                    arrdata.Add(new FormulaData { VariableName = a.TableName, Data = a.Data });
                }
            });
            List<string> paralist = new List<string>();
            foreach (var p in pluginpara)
            {
                string paravalue = "";
                if (p.bscript == "1")
                {
                    cm.Log($"计算参数[{p.cparaname}]值公式");
                    await TestLog($"计算参数[{p.cparaname}]值公式");
                    // No extra context object is passed, so the formula sees only the table
                    // variables built above.
                    paravalue = cm.ExcuteFormula(p.cvalscript, arrdata, null);
                    cm.Log($"计算参数[{p.cparaname}]值公式完毕，返回值:{paravalue}");
                    await TestLog($"计算参数[{p.cparaname}]值公式完毕，返回值:{paravalue}");
                }
                else
                {
                    paravalue = p.cparavalue;
                }
                // Literal values and formula results both pass through TranslateString with the
                // current user info before they are used.
                paralist.Add(Focus.Common.Encoder.TranslateString(_userinfo,paravalue));
            }
            await TestLog($"参数获取完成，参数信息:{JsonConvert.SerializeObject(paralist)}");
            cm.CloseEngine();
            return paralist;
        }

        /// <summary>
        /// 调用K3接口
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="plugin"></param>
        /// <param name="pluginpara"></param>
        /// <returns></returns>
        async Task<OperationMsg> ToK3(List<PluginDataItem> ds, bs_plugin plugin, List<bs_pluginpara> pluginpara)
        {
            // The client is set up from the plugin's account, application, secret, user name and
            // server URL fields before any parameters are computed.
            OperationMsg ret = new OperationMsg { bsuc = true };
            K3CloudApi client = new K3CloudApi();
            await TestLog("初始化K3接口");
            client.InitClient(plugin.ck3_acctid, plugin.ck3_appid, plugin.ck3_appsec, plugin.ck3_username, 2052, null, plugin.ck3_serverurl);
            await TestLog("K3接口初始化完成");
            K3Result k3result = null;
            string resultJson = "";

            List<string> paralist =await GetParams(ds, plugin, pluginpara);
            await TestLog($"开始调用[{plugin.ck3_type}]接口");
            // Every operation type requires exactly one parameter, which is sent as the request
            // body together with ck3formid; query is the one type that sends no form id. The JSON
            // reply is parsed into K3Result. An unrecognised ck3_type leaves k3result null and
            // reaches the exception below.
            if (plugin.ck3_type == "save")
            {
                if (paralist.Count!=1)
                {
                    throw new Exception("保存接口，只允许有一个参数");
                }
                resultJson = client.Save(plugin.ck3formid, paralist[0]);
                k3result = JsonConvert.DeserializeObject<K3Result>(resultJson);                
            }
            else if (plugin.ck3_type == "del")
            {
                if (paralist.Count != 1)
                {
                    throw new Exception("删除接口，只允许有一个参数");
                }
                resultJson = client.Delete(plugin.ck3formid, paralist[0]);
                k3result = JsonConvert.DeserializeObject<K3Result>(resultJson); 
            }
            else if (plugin.ck3_type == "submit")
            {
                if (paralist.Count != 1)
                {
                    throw new Exception("提交接口，只允许有一个参数");
                }
                resultJson = client.Submit(plugin.ck3formid, paralist[0]);
                k3result = JsonConvert.DeserializeObject<K3Result>(resultJson); 
            }
            else if (plugin.ck3_type == "very")
            {
                if (paralist.Count != 1)
                {
                    throw new Exception("审核接口，只允许有一个参数");
                }
                resultJson = client.Audit(plugin.ck3formid, paralist[0]);
                k3result = JsonConvert.DeserializeObject<K3Result>(resultJson); 
            }
            else if (plugin.ck3_type == "unvery")
            {
                if (paralist.Count != 1)
                {
                    throw new Exception("反审核接口，只允许有一个参数");
                }
                resultJson = client.UnAudit(plugin.ck3formid, paralist[0]);
                k3result = JsonConvert.DeserializeObject<K3Result>(resultJson); 
            }
            else if (plugin.ck3_type == "unsubmit")
            {
                if (paralist.Count != 1)
                {
                    throw new Exception("撤销核接口，只允许有一个参数");
                }
                // The unsubmit type is sent through CancelAssign.
                resultJson = client.CancelAssign(plugin.ck3formid, paralist[0]);
                k3result = JsonConvert.DeserializeObject<K3Result>(resultJson); 
            }
            else if (plugin.ck3_type == "push")
            {
                if (paralist.Count != 1)
                {
                    throw new Exception("下推接口，只允许有一个参数");
                }
                resultJson = client.Push(plugin.ck3formid, paralist[0]);
                k3result = JsonConvert.DeserializeObject<K3Result>(resultJson); 
            }
            else if (plugin.ck3_type == "cacel")
            {
                if (paralist.Count != 1)
                {
                    throw new Exception("作废接口，只允许有一个参数");
                }
                string operateNumber = "Cancel";
                // The cacel, close and unclose types all go through ExcuteOperation; only the
                // operation number passed differs.
                resultJson = client.ExcuteOperation(plugin.ck3formid, operateNumber, paralist[0]);
                k3result = JsonConvert.DeserializeObject<K3Result>(resultJson); 
            }
            else if (plugin.ck3_type == "close")
            {
                if (paralist.Count != 1)
                {
                    throw new Exception("整单关闭接口，只允许有一个参数");
                }
                string operateNumber = "BillClose";
                resultJson = client.ExcuteOperation(plugin.ck3formid, operateNumber, paralist[0]);
                k3result = JsonConvert.DeserializeObject<K3Result>(resultJson);
            }
            else if (plugin.ck3_type == "unclose")
            {
                if (paralist.Count != 1)
                {
                    throw new Exception("反关闭接口，只允许有一个参数");
                }
                string operateNumber = "BillUnClose";
                resultJson = client.ExcuteOperation(plugin.ck3formid, operateNumber, paralist[0]);
                k3result = JsonConvert.DeserializeObject<K3Result>(resultJson);
            }
            else if (plugin.ck3_type == "batchsave")
            {
                if (paralist.Count != 1)
                {
                    throw new Exception("批量保存接口，只允许有一个参数");
                }
                resultJson = client.BatchSave(plugin.ck3formid, paralist[0]);
                k3result = JsonConvert.DeserializeObject<K3Result>(resultJson);
            }
            else if (plugin.ck3_type=="query")
            {
                if (paralist.Count != 1)
                {
                    throw new Exception("查询接口，只允许有一个参数");
                }
                // The query type passes only its single parameter to the client.
                var result=client.ExecuteBillQuery(paralist[0]);
                await TestLog($"接口[{plugin.ck3_type}]返回值:{JsonConvert.SerializeObject(result)}");
                // A query that returns exactly one row is re-read as a K3Result so that an error
                // response can be detected. Any other count of rows is the answer as it stands.
                if (result.Count==1)
                {
                    // The row is turned back into JSON and read as K3Result so that an error reply
                    // wrapped in a single row can be detected.
                    k3result= JsonConvert.DeserializeObject<K3Result>(JsonConvert.SerializeObject(result[0]));
                    if (k3result != null && k3result.Result != null && k3result.Result.ResponseStatus!=null && !k3result.Result.ResponseStatus.IsSuccess)
                    {
                        ret.bsuc = false;
                        string msg = "";
                        k3result.Result.ResponseStatus.Errors.ForEach(a =>
                        {
                            msg += $"{a.FieldName}:{a.Message}";
                        });
                        ret.msg = $"错误代码:{k3result.Result.ResponseStatus.ErrorCode}错误说明:{msg}";
                        return ret;
                    }
                    // A single row that is not an error is kept as the result, and the method
                    // continues to the shared checks below.
                    ret.result = result;
                }                    
                else
                {
                    // Zero rows, or more than one, return at once as success with the rows as the
                    // result.
                    ret.result = result;
                    return ret;
                }
            }
            


            // Reached when ck3_type matched no branch or the reply parsed to null. The exception
            // becomes a failure in CallPlugin.
            if (k3result == null )
            {
                throw new Exception("保存接口，调用异常");
            }

            // Error texts are joined without a separator. For example, errors (F1, "bad") and (F2,
            // "missing") give "F1:badF2:missing" after the error code. Non-query types never set
            // ret.result, so a success returns no payload.
            if (k3result.Result != null && k3result.Result.ResponseStatus != null && !k3result.Result.ResponseStatus.IsSuccess)
            {
                ret.bsuc = false;
                string msg = "";
                k3result.Result.ResponseStatus.Errors.ForEach(a =>
                {
                    msg += $"{a.FieldName}:{a.Message}";
                });
                ret.msg = $"错误代码:{k3result.Result.ResponseStatus.ErrorCode}错误说明:{msg}";
            }
            await TestLog($"接口[{plugin.ck3_type}]返回值:{resultJson}");
            return ret;
        }

        /// <summary>
        /// 调用web服务
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="plugin"></param>
        /// <param name="pluginpara"></param>
        /// <returns></returns>
        public async Task<OperationMsg> ToWebService(List<PluginDataItem> ds, bs_plugin plugin, List<bs_pluginpara> pluginpara)
        {
            // The parameters are computed before the address is checked, so an address containing
            // ? fails only after the formulas have run. The whole address is lower-cased, path
            // included, before it is used.
            OperationMsg ret = new OperationMsg { bsuc = true };
            List<string> paralist =await GetParams(ds, plugin, pluginpara);

            if (plugin.cwsurl.IndexOf("?") >= 0)
            {
                throw new Exception("web服务地址不合法");
            }

            string swebsurl = plugin.cwsurl.ToLower();

            await TestLog($"调用web服务，地址:{swebsurl},方法名称:{plugin.cwsmethod},参数：{JsonConvert.SerializeObject(paralist)}");

            WebServiceProxy ws = new WebServiceProxy(swebsurl, plugin.cwsmethod);
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            for (var i = 0; i < pluginpara.Count; i++)
            {
                list.Add(new KeyValuePair<string, string>(pluginpara[i].cparaname, paralist[i]));
            }

            // Only failures of the call itself are caught here and turned into a failure result.
            // Errors from GetParams or the address check reach CallPlugin as exceptions.
            try
            {
                string sWebsRet =await ws.CallsWebService(list);
                await TestLog($"Web服务返回值:{sWebsRet}");
                ret.result = sWebsRet;
            }
            catch (Exception ex)
            {
                await TestLog($"Web服务调用异常:{ex.Message},详细信息:{ex.StackTrace}");
                ret.bsuc = false;
                ret.msg = ex.Message;
            }
            return ret;
        }

        /// <summary>
        /// 获取数据集合
        /// </summary>
        /// <param name="dsid"></param>
        /// <param name="keyid"></param>
        /// <returns></returns>
        public async Task<List<PluginDataItem>> GetDataCollection(string dsid, string keyid)
        {
            // An empty keyid, or a dsid with no matching bs_pluginds row, gives an empty list, so
            // every formula then sees no table variables.
            if (String.IsNullOrEmpty(keyid))
            {
                return new List<PluginDataItem>();
            }
            var dsinfo = await _cmd.QueryFirstAsync<bs_pluginds>("cdscode=@keyid", new { keyid = dsid });
            if (dsinfo == null)
            {
                return new List<PluginDataItem>();
            }

            string dbtype = "mssql";
            bool bautoclose = true;
            FocusDBCommand dscmd;
            // Only an empty-string connection code selects the shared command, which is never
            // closed here. A null code takes the lookup branch instead.
            if (dsinfo.cconncode == "")
            {
                dscmd = _cmd;
                bautoclose = false;
            }
            else
            {
                // The connection row's cdbtype picks the provider: oracle and mysql are matched
                // exactly, and any other value is opened as SQL Server. dbtype then controls the
                // parameter prefix and the Oracle cursor below.
                var conn = await _cmd.QueryFirstAsync<bs_connection>("cdscode=@dscode", new { dscode = dsinfo.cconncode });
                if (conn != null)
                {
                    if (conn.cdbtype == "oracle")
                    {
                        DbSetting dbsetting = new DbSetting();
                        dbsetting.ConnectionString = conn.cconnstr;
                        dbsetting.DbModel = Focus.Options.DbType.Oracle;
                        var option = Microsoft.Extensions.Options.Options.Create(dbsetting);
                        dscmd = new FocusDBCommand(option);
                        dbtype = "oracle";
                    }
                    else if (conn.cdbtype == "mysql")
                    {
                        DbSetting dbsetting = new DbSetting();
                        dbsetting.ConnectionString = conn.cconnstr;
                        dbsetting.DbModel = Focus.Options.DbType.MySql;
                        var option = Microsoft.Extensions.Options.Options.Create(dbsetting);
                        dscmd = new FocusDBCommand(option);
                        dbtype = "mysql";
                    }
                    else
                    {
                        DbSetting dbsetting = new DbSetting();
                        dbsetting.ConnectionString = conn.cconnstr;
                        dbsetting.DbModel = Focus.Options.DbType.SqlServer;
                        var option = Microsoft.Extensions.Options.Options.Create(dbsetting);
                        dscmd = new FocusDBCommand(option);
                    }
                }
                else
                {
                    // Thrown before the try block, so there is no command to close yet.
                    throw new Exception("数据库链接编号" + dsinfo.cconncode + "未定义");
                }
            }
            try
            {
                var list = new List<PluginDataItem>();
                // The table definitions are always read through the main command, even when the
                // data itself comes from another connection.
                var arrdsdata = await _cmd.QueryAsync<bs_plugindsdata>("cdsid=@dsid", new { dsid = dsinfo.id });
                foreach (var item in arrdsdata)
                {
                    string strsql = "";
                    if (item.ccmdtype == "sql")
                    {
                        // For SQL items, both '{name}' and {name} are replaced by a bound
                        // parameter. Quoted forms are replaced first so that their quotes go as
                        // well. For example, with key parameter id, "where id='{id}'" becomes
                        // "where id=@id", or ":id" on Oracle, and keyid is bound to id.
                        string keymarker = (dbtype == "oracle" ? ":" : "@") + item.ckeyparaname;
                        strsql = item.csql.Replace("'{" + item.ckeyparaname + "}'", keymarker).Replace("{" + item.ckeyparaname + "}", keymarker);
                        dscmd.ClearPrameter();
                        dscmd.AddParameter(item.ckeyparaname, keyid);
                    }
                    else
                    {
                        // Procedure items get the key parameter, plus the records cursor on Oracle
                        // so that rows come back.
                        strsql = item.cprocedure;
                        dscmd.CommandType = CommandType.StoredProcedure;
                        dscmd.ClearPrameter();
                        dscmd.AddParameter(item.ckeyparaname, keyid);
                        if (dbtype == "oracle")
                        {
                            dscmd.AddOracleCursorParameter("records");
                        }
                    }
                    dscmd.CommandText = strsql;
                    // Only the first returned table is kept. It is renamed to cdsdatacode, the
                    // name GetParams later uses as the formula variable, and it is marked as main
                    // when bmain is "1".
                    var dt = dscmd.ReturnDataSet().Tables[0];
                    // Reset after each item because SQL items never set CommandType themselves;
                    // without this, an SQL item after a procedure item would run as a stored
                    // procedure.
                    dscmd.CommandType = CommandType.Text;
                    dt.TableName = item.cdsdatacode;
                    list.Add(new PluginDataItem { IsMain = item.bmain == "1", TableName = item.cdsdatacode, Data = dt });
                }
                return list;
            }
            finally
            {
                // Closes only a command created here, so the caller's shared command stays open.
                if (bautoclose)
                {
                    dscmd.Close();
                }
            }
        }
    }
    /// <summary>
    /// Mirrors the reply JSON that ToK3 reads, where Result.ResponseStatus holds IsSuccess,
    /// ErrorCode and the Errors list.
    /// </summary>
    public class K3Result
    {
        public K3ResultInfo Result { get; set; }

    }

    public class K3ResultInfo
    {
        public string id { get; set; }
        public List<object> NeedReturnData { get; set; }
        public K3ResponseStatus ResponseStatus { get; set; }

        public string Number { get; set; }
    }

    public class K3ResponseStatus
    {
        public string ErrorCode { get; set; }
        /// <summary>
        /// ToK3 joins each entry's FieldName and Message into the failure message.
        /// </summary>
        public List<K3Errors> Errors { get; set; }
        public bool IsSuccess { get; set; }
        public string MsgCode { get; set; }
        public List<SuccessEntity> SuccessEntitys { get; set; }
        public List<K3Errors> SuccessMessages { get; set; }

    }

    public class K3Errors
    {
        public int DIndex { get; set; }
        public string FieldName { get; set; }
        public string Message { get; set; }
    }

    public class SuccessEntity
    {
        public int DIndex { get; set; }
        public string Id { get; set; }
        public string Number { get; set; }
    }

    /// <summary>
    /// One loaded table for a plugin run. IsMain decides whether GetParams exposes only its first
    /// row as a dictionary or the whole table.
    /// </summary>
    public class PluginDataItem
    {
        public string TableName { get; set; }
        public DataTable Data { get; set; }
        public bool IsMain { get; set; } = false;
    }
}
