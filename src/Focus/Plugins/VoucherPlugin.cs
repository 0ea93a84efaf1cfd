/*
 * Runs the plugins configured for a voucher action. PluginExcute turns the action into its name
 * and finds the bs_voucherplugin row for the voucher number and that name. It then walks that
 * row's bs_voucherpluginc steps in isortno order, running each one as a stored procedure, as a
 * class loaded by reflection, or through Manager by its code. All lookups, procedures and plugin
 * calls share the one FocusDBCommand given to the constructor. VoucherActionInfo carries the
 * inputs for a run, VoucherAction supplies the names matched against the configuration, and
 * WebServiceProxy posts to a web method and returns its XML reply as JSON.
 */
using Focus.Common;
using Focus.DBFactory;
using Focus.Entity;
using Focus.Logger;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Xml;

namespace Focus.Plugins
{
    /// <summary>
    /// API
    /// </summary>
    public class VoucherPlugin
    {

        /// <summary>
        /// 数据库操作
        /// </summary>
        private FocusDBCommand _cmd = null;

        /// <summary>
        /// 系统创建者
        /// </summary>
        private Focus.Entity.UserInfo _userInfo = null;

        /// <summary>
        /// The same command is handed to every query, stored procedure and plugin in a run, so
        /// command state left by one step is seen by the next; the user is only passed on to
        /// Manager.
        /// </summary>
        public VoucherPlugin(FocusDBCommand cmd,Focus.Entity.UserInfo userinfo)
        {
            _cmd = cmd;
            _userInfo = userinfo;
        }

        public void Log(string text) { 
           LoggerManager.GetLogger<VoucherPlugin>().Info(text);
        }
        
        /// <summary>
        /// Does nothing when no configuration row matches. Steps run one after another and each is
        /// awaited, so a throw from any step (a failed Manager call, a missing assembly or type, a
        /// cast to the wrong interface) ends the run with the later steps not run.
        /// </summary>
        public async Task PluginExcute(VoucherActionInfo info)
        {
            // The enum member name is what the configuration stores: VoucherAction.aftersave gives
            // "aftersave", so renaming a member stops its rows from matching.
            string actiontype = info.action.ToString();

            //找出动作指定的插件
            bs_voucherplugin item = await _cmd.QueryFirstAsync<bs_voucherplugin>("cvoucherno=@vo and ctype=@actype", new { vo = info.Voucherno, actype = actiontype });
            if (item != null)
            {
                // One Manager serves every Manager step of this run.
                Manager manager = new Manager(_cmd,_userInfo);
                List<bs_voucherpluginc> plugins = await _cmd.QueryAsync<bs_voucherpluginc>("bs_voucherpluginc_id=@keyid",new { keyid=item.id});
                // Ascending by isortno, so steps numbered 3, 1, 2 run as 1, 2, 3; List.Sort is not
                // stable, so steps sharing a number have no fixed order.
                plugins.Sort((bs_voucherpluginc a, bs_voucherpluginc b) => { return a.isortno.CompareTo(b.isortno); });
                foreach (bs_voucherpluginc vp in plugins) {
                    //找出插件
                    bs_plugin pinfo = await _cmd.QueryFirstAsync<bs_plugin>("ccode=@code",new { code=vp.cplugincode});
                    // A prod or assm row runs only when its cprodtype equals the current action
                    // name. One with another cprodtype fails this test and the last else-if too,
                    // so it is skipped without a log line.
                    if (pinfo?.cplugintype == "prod" && pinfo.cprodtype== actiontype) {
                        if (!string.IsNullOrEmpty(pinfo.cprodname)) {
                            Log("执行插件:" + pinfo.ccode + ";KeyID:" + info.KeyID);
                            // Switching to StoredProcedure and clearing parameters before adding
                            // ProdParams keeps parameters from an earlier step out of this call.
                            _cmd.CommandType = System.Data.CommandType.StoredProcedure;
                            _cmd.CommandText = pinfo.cprodname;
                            _cmd.ClearPrameter();
                            // Each ProdParams key becomes a parameter name and its value the
                            // parameter value; an empty dictionary calls the procedure with no
                            // parameters.
                            foreach (var op in info.ProdParams)
                            {
                                _cmd.AddParameter(op.Key, op.Value);
                            }
                            await _cmd.ExeNonQueryAsync();
                            // Puts the command back to Text with no parameters, the state it had
                            // for the text queries before this step.
                            _cmd.CommandType = System.Data.CommandType.Text;
                            _cmd.ClearPrameter();
                            Log("插件[" + pinfo.ccode + "]执行完毕");
                        }
                    } 
                    else if (pinfo?.cplugintype == "assm" && pinfo.cprodtype== actiontype)
                    {
                        if (!string.IsNullOrEmpty(pinfo.cdllname) && !string.IsNullOrEmpty(pinfo.cclassname))
                        {
                            Log("执行插件:" + pinfo.ccode + ";KeyID:" + info.KeyID);
                            #region 调用语句
                            // cdllname is loaded as an assembly name and cclassname must be the
                            // full type name. GetType returns null for an unknown type, and
                            // CreateInstance then throws.
                            Type classType = System.Reflection.Assembly.Load(pinfo.cdllname).GetType(pinfo.cclassname);
                            // The interface is chosen by cprodtype, which already equals the
                            // action name here. An action with no branch below, such as afterdel,
                            // only writes both log lines.
                            if (pinfo.cprodtype == "beforesave")
                            {
                                IBeforVoucherSave method = (IBeforVoucherSave)Activator.CreateInstance(classType);
                                string keyid = info.KeyID;
                                method.BeforVoucherSave(ref keyid, info.Voucherno, info.dthead, info.dtbody, info.billstate, _cmd);
                            }
                            else if (pinfo.cprodtype == "aftersave")
                            {
                                IAfterVoucherSave method = (IAfterVoucherSave)Activator.CreateInstance(classType);
                                string keyid = info.KeyID;
                                method.AfterVoucherSave(ref keyid, info.Voucherno, info.dthead, info.dtbody, info.billstate, _cmd);
                            }
                            else if (pinfo.cprodtype == "beforedel")
                            {
                                // Deletion reuses the button-click interface with the fixed button
                                // name "delete"; the verification branches below pass VeryType
                                // instead.
                                IBeforeButtonClick method = (IBeforeButtonClick)Activator.CreateInstance(classType);
                                string keyid = info.KeyID;
                                method.BeforeButtonClick("delete", keyid, info.Voucherno, _cmd);
                            }
                            else if (pinfo.cprodtype == "beforevery")
                            {
                                IBeforeButtonClick method = (IBeforeButtonClick)Activator.CreateInstance(classType);
                                string keyid = info.KeyID;
                                method.BeforeButtonClick(info.VeryType, keyid, info.Voucherno, _cmd);
                            }
                            else if (pinfo.cprodtype == "aftervery")
                            {
                                IAfterButtonClick method = (IAfterButtonClick)Activator.CreateInstance(classType);
                                string keyid = info.KeyID;
                                method.AfterButtonClick(info.VeryType, keyid, info.Voucherno, _cmd);
                            }
                            else if (pinfo.cprodtype == "nodeapprove")
                            {
                                // Node approval also passes NodeID and OperCode with SpMemo, which
                                // the pass interface below does not take.
                                IVoucherApprovaled1 method = (IVoucherApprovaled1)Activator.CreateInstance(classType);
                                method.VoucherApprovaled(_cmd, info.Voucherno, info.KeyID, info.Version, info.SpStatus, info.OperCode, info.SpMemo, info.NodeID);
                            }
                            else if (pinfo.cprodtype == "nodeapprovepass")
                            {
                                IVoucherApprovalPassed method = (IVoucherApprovalPassed)Activator.CreateInstance(classType);
                                method.VoucherApprovalPassed(_cmd, info.Voucherno, info.KeyID, info.Version, info.SpStatus);
                            }else if (pinfo.cprodtype == "beforecommit") {

                                IBeforeVoucherCommit method = (IBeforeVoucherCommit)Activator.CreateInstance(classType);
                                method.BeforeVoucherCommit(_cmd, info.Voucherno, info.KeyID, info.Version, info.SpStatus, info.OperCode, info.SpMemo);
                            }
                            Log("插件[" + pinfo.ccode + "]执行完毕");
                            #endregion
                        }
                    }
                    else if (pinfo?.cplugintype != "prod" && pinfo?.cplugintype != "assm") {
                        // Any step whose type is neither "prod" nor "assm" (or that has no plugin
                        // row) goes through Manager by its code, and a failed result stops the
                        // remaining steps by throwing with the step code in the message.
                        OperationMsg om = await manager.CallPlugin(vp.cplugincode,info.KeyID);
                        if (!om.bsuc)
                        {
                            throw new Exception("[" + vp.cplugincode + "]" + om.msg);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Input for one PluginExcute run. action and Voucherno pick the configuration; the other
    /// members are passed to plugins according to the action.
    /// </summary>
    public class VoucherActionInfo
    {
        public VoucherAction action { get; set; }

        public string Voucherno { get; set; }

        public string KeyID { get; set; }

        public string Version { get; set; }

        public string VeryType { get; set; }

        public string OperCode { get; set; }

        public string SpMemo { get; set; }

        public string SpStatus { get; set; }

        public string NodeID { get; set; }

        public string State { get; set; }

        public DataTable dthead { get; set; }

        public DataTable[] dtbody { get; set; }

        public BillState billstate { get; set; }

        /// <summary>
        /// Starts empty, so a run that sets no procedure parameters can still loop over it.
        /// </summary>
        public Dictionary<string, string> ProdParams { get; set; } = new Dictionary<string, string>();
    }

    public class WebServiceProxy
    {
        public string Url { get; set; }
        public string WebMethodName { get; set; }

        public WebServiceProxy(string url, string methodname)
        {
            Url = url;
            WebMethodName = methodname;
        }

        /// <summary>
        /// Builds the address as Url, then a slash, then WebMethodName, adding the slash only when
        /// Url lacks one: "svc.asmx" with "Query" gives "svc.asmx/Query", and "svc.asmx/" gives the
        /// same. The reply must be XML. It is parsed and converted to a JSON string, and a reply
        /// that is not well-formed XML surfaces as a plain Exception carrying only the parser's
        /// message.
        /// </summary>
        public async Task<string> CallsWebService(List<KeyValuePair<string, string>> paralist)
        {
            HttpHelper http = new HttpHelper();
            string url = Url;
            if (!url.EndsWith("/")) {
                url += "/";
            }
            url += WebMethodName;
            string ret = await http.DoPost(FormContentType.XML, url, paralist, null);
            //解析错误

            try
            {
                XmlDocument xd = new XmlDocument();
                xd.LoadXml(ret);
                return Newtonsoft.Json.JsonConvert.SerializeXmlNode(xd);

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
          
        }
    }

    /// <summary>
    /// Member names, not their numbers, are matched against ctype and cprodtype through ToString.
    /// none takes 9 by counting on from aftervery.
    /// </summary>
    public enum VoucherAction 
    {
        /// <summary>
        /// 保存前
        /// </summary> 
        beforesave=0,
        /// <summary>
        /// 保存后
        /// </summary>
        aftersave=1,
        /// <summary>
        /// 提交前
        /// </summary>
        beforecommit=2,
        /// <summary>
        /// 删除后
        /// </summary>
        afterdel=3,
        /// <summary>
        /// 删除前
        /// </summary>
        beforedel=4,
        /// <summary>
        /// 节点审核中
        /// </summary>
        nodeapprove=5,
        /// <summary>
        /// 节点审核通过
        /// </summary>
        nodeapprovepass=6,
        /// <summary>
        /// 审核前
        /// </summary>
        beforevery=7,
        /// <summary>
        /// 审核后
        /// </summary>
        aftervery=8,
        /// <summary>
        /// 无
        /// </summary>
        none
    }
}
